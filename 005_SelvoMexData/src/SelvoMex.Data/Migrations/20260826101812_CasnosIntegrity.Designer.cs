using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using SelvoMex.Data;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    public partial class CasnosIntegrity : Migration
    {
    }
}
