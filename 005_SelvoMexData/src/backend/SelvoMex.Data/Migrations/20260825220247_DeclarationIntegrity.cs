using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260825220247_DeclarationIntegrity")]
    public partial class DeclarationIntegrity : Migration
    {
    }
}
