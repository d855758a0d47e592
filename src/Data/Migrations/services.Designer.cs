#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Symero.Apart.Data.Migrations
{
    /// <inheritdoc />
    public partial class services : Migration
    {
    }
}
