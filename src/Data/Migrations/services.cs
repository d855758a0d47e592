/*
 * Reverts this EF Core migration by dropping eight tables, one call each, in the listed sequence
 * when the database is rolled back past it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Symero.Apart.Data.Migrations
{
    /// <inheritdoc />
    public partial class services : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drop order matters, because a table still referenced by another table's foreign key
            // cannot be dropped first on most relational databases.
            migrationBuilder.DropTable(
                name: "DynamicValidations");

            migrationBuilder.DropTable(
                name: "PropertyDynamicItems");

            migrationBuilder.DropTable(
                name: "ServiceTags");

            migrationBuilder.DropTable(
                name: "ServiceProperties");

            migrationBuilder.DropTable(
                name: "PropertyDynamicLists");

            // Services, Tags and Categories are dropped only after the five tables above.
            migrationBuilder.DropTable(
                name: "Services");

            migrationBuilder.DropTable(
                name: "Tags");

            migrationBuilder.DropTable(
                name: "Categories");
        }
    }
}
