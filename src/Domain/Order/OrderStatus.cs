/*
 * Outcome states of an order, each with an explicit numeric value.
 */
namespace Symero.Apart.Domain.Order;

public enum OrderStatus
{
    InProgress = 0,
    Completed = 1,
    Failed = 2
}
