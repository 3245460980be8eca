using SelvoMex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260818121651_DocumentIndexes")]
    public partial class DocumentIndexes : Migration
    {
    }
}
