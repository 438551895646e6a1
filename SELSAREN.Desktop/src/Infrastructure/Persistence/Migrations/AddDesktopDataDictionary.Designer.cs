#nullable disable

using SELSAREN.Desktop.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable enable

namespace SELSAREN.Desktop.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(DesktopDbContext))]
    [Migration("20260714150934_AddDesktopDataDictionary")]
    public partial class AddDesktopDataDictionary : Migration
    {
    }
}
