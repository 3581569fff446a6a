/*
 * Drives the app end to end through the console phone and the in-memory server. Each test class
 * derives from Prueba, which starts a fresh server on a loopback port, points AVISOS_URL at it,
 * captures console output and records every alert. Tests send the commands a user would type, then
 * check the page text, Preferences and the notices the server now holds. Every alert returns the
 * respuesta field, so a test sets it to true before an action it wants confirmed.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Movil;
using Xunit;

// MAUI keeps the application, the dispatcher and Preferences in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Avisos.Tests;

/// <summary>
/// Each test gets its own server, on a free loopback port, and its own phone running the app.
/// </summary>
public abstract class Prueba : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port. servidor.Urls holds the bound address only once
    /// StartAsync has run, so AVISOS_URL is set after starting.
    /// </summary>
    protected readonly WebApplication servidor = ServidorAvisos.Crear(["--urls", "http://127.0.0.1:0"]);
    /// <summary>
    /// The new Telefono starts with an empty preferences dictionary and hands itself to Preferences
    /// and Connectivity in its constructor, so what a test writes with Preferences.Set is what the
    /// app reads.
    /// </summary>
    protected readonly Telefono telefono = new();
    protected readonly List<string> alertas = new();
    protected readonly StringWriter salida = new();
    /// <summary>
    /// False by default, so every confirmation is declined until a test sets this to true.
    /// </summary>
    protected bool respuesta;

    protected Prueba()
    {
        // Captured so tests can read the lines the server prints for saved notices and clock
        // records.
        Console.SetOut(salida);
        servidor.StartAsync().Wait();
        // WebServices reads this variable in a field initializer, so it must be set before any
        // instance is created. Enviar trims the trailing slash again.
        Environment.SetEnvironmentVariable("AVISOS_URL", servidor.Urls.First() + "/");
        telefono.Alerta = a => { alertas.Add(a.Title + ": " + a.Message); return respuesta; };
    }

    /// <summary>
    /// Types each command as the console does and returns the top page as text.
    /// </summary>
    protected string Hacer(params string[] ordenes)
    {
        // Each command must be accepted: Orden returns null. A command that matches nothing fails
        // the test instead of being skipped.
        foreach (var orden in ordenes)
            Assert.Null(Consola.Orden(telefono, orden));
        return Consola.Pantalla(telefono.PaginaActual);
    }

    protected string Entrar(string usuario, string contraseña)
    {
        // Starts the app and logs in through the login page's fields. The returned text is the
        // page shown afterwards: AvisosPage on success, LoginPage otherwise.
        telefono.Arrancar();
        return Hacer("escribir EntryUsuario " + usuario, "escribir EntryContraseña " + contraseña, "pulsar LoginButton");
    }

    protected JsonNode AvisoEnServidor(int id)
    {
        // Reads the server directly, not through the app, so tests see what was actually stored.
        var avisos = new HttpClient().GetFromJsonAsync<JsonArray>(servidor.Urls.First() + "/api/avisos").Result!;
        return avisos.First(a => (int)a!["id"]! == id)!;
    }

    public void Dispose()
    {
        servidor.StopAsync().Wait();
    }
}

public class PruebasArranque : Prueba
{
    [Fact]
    public void EntrarSeActivaConTresCaracteresRecortadosEnAmbos()
    {
        telefono.Arrancar();
        Assert.Contains("[LoginButton: Entrar] (desactivado)", Hacer());
        // The button enables only when both fields hold at least three characters after trimming.
        // " ab " trims to "ab", so it stays disabled even with "abc" as the password. Retyping
        // "abc" as the user enables it.
        Assert.Contains("(desactivado)", Hacer("escribir EntryUsuario  ab ", "escribir EntryContraseña abc"));
        Assert.DoesNotContain("(desactivado)", Hacer("escribir EntryUsuario abc"));
    }

    [Fact]
    public void ConSesionMantenidaAbreLosAvisos()
    {
        // A saved mantenersesioniniciada flag makes startup skip the login page.
        Preferences.Set("mantenersesioniniciada", true);
        telefono.Arrancar();
        Assert.StartsWith("== AvisosPage", Hacer());
    }
}

public class PruebasEntrada : Prueba
{
    [Fact]
    public void EntrarGuardaElPerfilYListaSusAvisos()
    {
        var pantalla = Entrar("ana", "ana123");
        Assert.Equal("Ana Pérez", Preferences.Get("nombre", ""));
        Assert.Equal("1111", Preferences.Get("pin", ""));
        // The list starts with two rows and no third. Toggling Switch_Todos brings in more rows,
        // up to a fifth.
        Assert.Contains("2. Farmacia Sol", pantalla);
        Assert.DoesNotContain("3.", pantalla);
        Assert.Contains("5. Panadería Luna", Hacer("cambiar Switch_Todos"));
    }

    [Fact]
    public void ContraseñaMalaAvisaYVaciaElPerfil()
    {
        Preferences.Set("nombre", "Ana Pérez");
        Assert.StartsWith("== LoginPage", Entrar("ana", "mala"));
        Assert.Equal(["Alerta: Usuario o contaseña no válido"], alertas);
        // The failed login also clears the saved profile, as the empty nombre shows.
        Assert.Equal("", Preferences.Get("nombre", "x"));
    }

    [Fact]
    public void SinConexionNoLlamaAlServidor()
    {
        // Without network access, login shows an alert and leaves usuario unsaved, so no server
        // call was made.
        telefono.NetworkAccess = NetworkAccess.None;
        Assert.StartsWith("== LoginPage", Entrar("ana", "ana123"));
        Assert.Equal(["Sin conexión: Para continuar necesitas conexión a internet."], alertas);
        Assert.Equal("", Preferences.Get("usuario", ""));
    }

    [Fact]
    public void ServidorParadoMuestraErrorYLaListaSigueUsable()
    {
        // Stopping the server before startup makes the notice load fail. The test expects exactly
        // one Error alert and a list page that still reacts to its switch.
        servidor.StopAsync().Wait();
        Preferences.Set("mantenersesioniniciada", true);
        telefono.Arrancar();
        Assert.Single(alertas, a => a.StartsWith("Error: "));
        Assert.Contains("Switch_Todos: sí", Hacer("cambiar Switch_Todos"));
    }
}

public class PruebasAviso : Prueba
{
    [Fact]
    public void NotasGuardadasLleganAlServidorYVuelveALaLista()
    {
        Entrar("ana", "ana123");
        Assert.Contains("Revisar el cuadro eléctrico", Hacer("fila 1"));
        // Notes typed before opening the budget signature page and coming back are still what
        // grabarblanco saves.
        Assert.StartsWith("== AvisosPage", Hacer("escribir txtNotas Cambiado el diferencial", "pulsar ButFirmaPresupuesto", "volver", "pulsar grabarblanco"));
        Assert.Equal("Cambiado el diferencial", (string?)AvisoEnServidor(1)["notas"]);
    }

    [Fact]
    public void ServidorParadoAvisaYSeQuedaEnLaPagina()
    {
        Entrar("ana", "ana123");
        Hacer("fila 1");
        servidor.StopAsync().Wait();
        Assert.StartsWith("== AvisoPage", Hacer("pulsar grabarblanco", "pulsar ButFicharEntrada"));
        Assert.StartsWith("== Firma Conformidad", Hacer("pulsar ButFirmaConformidad", "dibujar", "pulsar Guardar Firma"));
        Assert.StartsWith("== ConfigPage", Hacer("volver", "volver", "pulsar configblanco", "pulsar ButFicharSalida"));
        // Only the titles are compared, in step order: save, clock in, signature save, then a
        // plain Error raised during the two backs and the settings tap, then clock out.
        Assert.Equal(["Error modificar aviso", "Error fichaje", "Error modificar aviso", "Error", "Error fichaje"],
                     alertas.Select(a => a.Split(':')[0]));
    }

    [Fact]
    public void TerminarParteSoloGuardaSiSeConfirma()
    {
        Entrar("ana", "ana123");
        // With respuesta false the confirmation is declined, so the notice stays NO and the page
        // stays open. Confirming saves SI and returns to the list.
        Assert.StartsWith("== AvisoPage", Hacer("fila 2", "pulsar ButTerminarParte"));
        Assert.Equal("NO", (string?)AvisoEnServidor(2)["terminado"]);
        respuesta = true;
        Assert.StartsWith("== AvisosPage", Hacer("pulsar ButTerminarParte"));
        Assert.Equal("SI", (string?)AvisoEnServidor(2)["terminado"]);
    }

    [Fact]
    public void FirmaDibujadaSeGuardaSeVeYEnBlancoSeBorra()
    {
        Entrar("ana", "ana123");
        // Borrar Firma clears the pad back to zero lines before the real signature is drawn.
        Assert.Contains("drawingView: 0 líneas", Hacer("fila 1", "pulsar ButFirmaConformidad", "dibujar", "pulsar Borrar Firma"));
        var hoy = DateTime.Now.ToString("dd/MM/yy");
        // After saving, the notice page shows today's date in dd/MM/yy as the signature date.
        Assert.Contains(hoy, Hacer("dibujar", "pulsar Guardar Firma"));
        var aviso = AvisoEnServidor(1);
        // The stored signature is base64 of a PNG, checked by its first four bytes: 0x89 then
        // "PNG".
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String((string)aviso["firmaconformidad"]!)[..4]);
        Assert.Equal(DateTime.Today, ((DateTime)aviso["fechafirmaconformidad"]!).Date);

        var vista = Hacer("pulsar ButFirmaConformidad");
        Assert.Contains("imagenFirma: imagen de", vista);
        Assert.Contains("[Nueva firma]", vista);
        // Nueva firma asks for confirmation. Accepting and then saving an empty pad removes both
        // the stored signature and its date.
        respuesta = true;
        Assert.DoesNotContain(hoy, Hacer("pulsar Nueva firma", "pulsar Guardar Firma"));
        Assert.Null(AvisoEnServidor(1)["firmaconformidad"]);
        Assert.Null(AvisoEnServidor(1)["fechafirmaconformidad"]);
    }

    [Fact]
    public void FicharEnElAvisoYEnAjustes()
    {
        Entrar("luis", "luis123");
        // luis clocks in twice from the notice and out twice from settings. The second of each is
        // refused by the server's open-entry rule.
        Hacer("fila 1", "pulsar ButFicharEntrada", "pulsar ButFicharEntrada");
        Hacer("pulsar grabarblanco", "pulsar configblanco", "pulsar ButFicharSalida", "pulsar ButFicharSalida");
        Assert.Equal(["Fichaje: Fichaje realizado correctamente", "Error fichaje: Ya hay una entrada abierta",
                      "Fichaje: Fichaje realizado correctamente", "Error fichaje: No hay ninguna entrada abierta"], alertas);
        // From the notice, the client sent is the notice's name. From settings, it is empty.
        Assert.Contains("Fichaje Entrada: luis cliente=\"Colegio Norte\"", salida.ToString());
        Assert.Contains("Fichaje Salida: luis cliente=\"\"", salida.ToString());
    }

    [Fact]
    public void AjustesMuestraElPerfilYCerrarSesionLoBorra()
    {
        Entrar("ana", "ana123");
        Preferences.Set("mantenersesioniniciada", true);
        var pantalla = Hacer("pulsar configblanco");
        Assert.Contains("ana\n", pantalla);
        Assert.Contains("ana@example.com", pantalla);
        Assert.Contains("Operario", pantalla);
        // The settings page shows the saved profile. Closing the session clears it along with the
        // keep-session flag.
        Assert.StartsWith("== LoginPage", Hacer("pulsar Cerrar sesión"));
        Assert.Equal("", Preferences.Get("email", "x"));
        Assert.False(Preferences.Get("mantenersesioniniciada", true));
    }
}
