/*
 * Adds two required columns to the database schema: a text column on the ad hoc batch rows table
 * and an integer column on the communication queue table. Down removes both columns again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SELSAREN.Desktop.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DesktopDbContext))]
    [Migration("20260811110000_AddIntroQueueAndRenderedIntro")]
    public class AddIntroQueueAndRenderedIntro : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is not nullable, existing rows are filled with an empty string
            // when the column is added.
            migrationBuilder.AddColumn<string>(
                name: "RenderedIntroBody",
                table: "AdHocBatchRows",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Rows already in the queue get 0 in this non-nullable column.
            migrationBuilder.AddColumn<int>(
                name: "MessageKind",
                table: "CommunicationQueue",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column also discards any stored rendered intro text.
            migrationBuilder.DropColumn(
                name: "RenderedIntroBody",
                table: "AdHocBatchRows");

            migrationBuilder.DropColumn(
                name: "MessageKind",
                table: "CommunicationQueue");
        }
    }
}
