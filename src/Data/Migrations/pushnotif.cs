/*
 * Rolls back the push notification schema by dropping four tables when Entity Framework Core
 * reverts this migration.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Symero.Apart.Data.Migrations
{
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    public partial class pushnotif : Migration
    {

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Devices");

            // Dropped before PushNotificationTokens and PushNotifications so that any foreign keys
            // it holds to those tables cannot block their removal.
            migrationBuilder.DropTable(
                name: "PushNotificationPushNotificationTokens");

            migrationBuilder.DropTable(
                name: "PushNotificationTokens");

            migrationBuilder.DropTable(
                name: "PushNotifications");
        }
    }
}
