namespace Symero.Apart.Domain.Ticket;

public enum LastReplyBy
{
    NoReply = 0,
    User = 1,
    Admin = 2
}
