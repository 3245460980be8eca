namespace SelvoMex.Data.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(SelvoMexDbContext))]
[Migration("20260826033532_PayslipIntegrity")]
public partial class PayslipIntegrity : Microsoft.EntityFrameworkCore.Migrations.Migration { }
