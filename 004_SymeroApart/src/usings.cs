global using System.Security.Claims;
global using Symero.Apart.Data.Repositories;
global using Symero.Apart.Domain.Ticket;
