/*
 * Reverts this EF Core migration: when the database is rolled back past it, Down removes
 * twenty-three tables one after another. Each table is dropped by its own DropTable call, and the
 * calls run in the order written.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Symero.Apart.Data.Migrations
{
    /// <inheritdoc />
    public partial class createtablepropertydynamics : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table discards all of its rows, so rolling this migration back loses that
            // data for good.
            migrationBuilder.DropTable(
                name: "PropertyDynamics");

            migrationBuilder.DropTable(
                name: "ServiceRequestForUsers");

            // No schema argument is given, so each drop targets the table in the database's
            // default schema.
            migrationBuilder.DropTable(
                name: "WithdrawRequestInformations");

            migrationBuilder.DropTable(
                name: "Headers");

            migrationBuilder.DropTable(
                name: "HeaderCategories");

            migrationBuilder.DropTable(
                name: "ServiceCategories");

            migrationBuilder.DropTable(
                name: "Settings");

            // Names are plain strings, so each must match the database table name exactly, or that
            // drop fails when the rollback runs.
            migrationBuilder.DropTable(
                name: "AspNetUserAddresses");

            migrationBuilder.DropTable(
                name: "TransferPayments");

            migrationBuilder.DropTable(
                name: "Announcements");

            migrationBuilder.DropTable(
                name: "ServiceFactors");

            migrationBuilder.DropTable(
                name: "Notifications");

            migrationBuilder.DropTable(
                name: "ServiceFactorStatuses");

            migrationBuilder.DropTable(
                name: "SmsPurchases");

            migrationBuilder.DropTable(
                name: "ServiceFactorItems");

            migrationBuilder.DropTable(
                name: "SendSmsAllowances");

            migrationBuilder.DropTable(
                name: "Comments");

            migrationBuilder.DropTable(
                name: "WorkSamples");

            migrationBuilder.DropTable(
                name: "Workers");

            migrationBuilder.DropTable(
                name: "WorkerSkills");

            migrationBuilder.DropTable(
                name: "WorkerExpertises");

            migrationBuilder.DropTable(
                name: "Admins");

            // AdminAccess is dropped last, after the other twenty-two tables are gone.
            migrationBuilder.DropTable(
                name: "AdminAccess");
        }
    }
}
