global using System.Security.Claims;
global using Symero.Apart.Data.Repositories;
global using Symero.Apart.Domain.Ticket;
global using Entities;
global using WorkerSkill = Symero.Apart.Domain.KYC.ExpertSkill;
global using Common;
