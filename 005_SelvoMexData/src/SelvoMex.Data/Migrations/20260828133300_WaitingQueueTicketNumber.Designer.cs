using SelvoMex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260828133300_WaitingQueueTicketNumber")]
    public partial class WaitingQueueTicketNumber : Migration
    {
    }
}
