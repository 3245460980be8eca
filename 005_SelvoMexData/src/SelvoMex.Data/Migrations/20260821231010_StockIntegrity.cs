using SelvoMex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260821231010_StockIntegrity")]
    public partial class StockIntegrity : Migration
    {
    }
}
