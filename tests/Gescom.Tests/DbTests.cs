using PrivoRix.Data;
using PrivoRix.Services;
using Xunit;

namespace Gescom.Tests;

[Collection("Db")]
public class DbTests
{
    [Fact]
    public void BaseNueva_SeCreaDosVeces_YEntraAdmin()
    {
        var carpeta = Directory.CreateTempSubdirectory("gescom-db-");
        Db.UsarRuta(Path.Combine(carpeta.FullName, "gescom.db"));

        Db.EnsureCreated();
        Db.EnsureCreated();   // la segunda pasada sobre el archivo existente no debe fallar

        Auth.ReiniciarFreno();
        var sucursal = Assert.Single(Auth.SucursalesActivas());
        Assert.Null(Auth.Login("admin", "admin", sucursal.Id));
        Assert.Equal("admin", Session.Usuario);
        Assert.Equal(1, Session.RoleId);
        Assert.True(Session.DebeCambiarClave);

        Assert.Equal("Usuario o clave incorrectos.", Auth.Login("admin", "otra", sucursal.Id));
    }
}
