using Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Symero.Apart.Data.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20240824134445_push-notif")]
    public partial class pushnotif : Migration
    {
    }
}
