/*
 * An entity with only a Guid key, registered in the context.
 */
using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.PushNotification;

public class PushNotification : BaseEntity<Guid>
{
}
