using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    /// <inheritdoc />
    public partial class DeclarationIntegrity : Migration
    {
    }
}
