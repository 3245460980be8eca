using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SelvoMex.Data;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    /// <inheritdoc />
    public partial class ExpenseIntegrity : Migration
    {
    }
}
