/*
 * Adds a database table that links expert KYC records to expert skills in a many-to-many relation,
 * keyed on the pair and tied to both parent tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Symero.Apart.Data.Migrations
{
    /// <inheritdoc />
    public partial class expertKyc1 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The table holds only the two foreign-key columns, both required, so each row is just
            // one link between a KYC record and a skill.
            migrationBuilder.CreateTable(
                name: "ExpertKYCSkills",
                columns: table => new
                {
                    ExpertKYCId = table.Column<long>(type: "bigint", nullable: false),
                    ExpertSkillId = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key means a given KYC-skill pair can be stored at most once;
                    // inserting a duplicate pair fails.
                    table.PrimaryKey("PK_ExpertKYCSkills", x => new { x.ExpertKYCId, x.ExpertSkillId });
                    // Restrict makes the database refuse to delete an ExpertKYCS row while link
                    // rows still point at it, instead of removing them.
                    table.ForeignKey(
                        name: "FK_ExpertKYCSkills_ExpertKYCS_ExpertKYCId",
                        column: x => x.ExpertKYCId,
                        principalTable: "ExpertKYCS",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Same rule for ExpertSkills: a skill that is still linked cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ExpertKYCSkills_Skills_SkillId",
                        column: x => x.ExpertSkillId,
                        principalTable: "ExpertSkills",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });
        }
    }
}
