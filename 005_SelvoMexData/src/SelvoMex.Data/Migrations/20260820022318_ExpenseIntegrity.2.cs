using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SelvoMex.Data;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260820022318_ExpenseIntegrity")]
    public partial class ExpenseIntegrity : Migration
    {
    }
}
