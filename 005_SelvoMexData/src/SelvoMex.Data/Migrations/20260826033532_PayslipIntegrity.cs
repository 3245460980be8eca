namespace SelvoMex.Data.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

public partial class PayslipIntegrity : Microsoft.EntityFrameworkCore.Migrations.Migration { }
