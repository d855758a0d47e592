using Microsoft.EntityFrameworkCore;
using Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Symero.Apart.Data.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20240302070559_mig-00")]
    public partial class ApplicationDbContextMigration : Migration
    {
    }
}
