/*
 * An Identity role with int keys, matching the context's key type.
 */
using Microsoft.AspNetCore.Identity;

namespace Entities;

public class Role : IdentityRole<int>
{
}
