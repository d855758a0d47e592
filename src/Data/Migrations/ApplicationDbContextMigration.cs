using Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Symero.Apart.Data.Migrations {
  /// <inheritdoc />
  public partial class ApplicationDbContextMigration : Migration {
  }
}
