using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Settings;

/// <summary>
/// A banner group; the app asks for a group's banners by its UniqWord.
/// </summary>
public class HeaderCategory : BaseEntity<Guid>
{
    public string UniqWord { get; set; }
}
