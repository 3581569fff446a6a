using System.Net.Http.Json;

namespace AvisosApp;

/// <summary>
/// Calls to the notices API. The base address comes from the AVISOS_URL setting, else
/// http://localhost:5080/. A status that is not success throws.
/// </summary>
public class WebServices
{
    static readonly HttpClient cliente = new HttpClient();
    readonly string url = Environment.GetEnvironmentVariable("AVISOS_URL") ?? "http://localhost:5080/";

    /// <summary>
    /// Returns the profile as JSON, or an empty string when the credentials are rejected.
    /// </summary>
    public Task<string> Login(string usuario, string contraseña)
    {
        return Enviar(HttpMethod.Post, "api/login", new { usuario, contrasena = contraseña });
    }

    public Task<string> DameAvisos()
    {
        return Enviar(HttpMethod.Get, "api/avisos", null);
    }

    public Task ModificarAviso(Aviso aviso)
    {
        return Enviar(HttpMethod.Put, "api/avisos/" + aviso.id, aviso);
    }

    /// <summary>
    /// Usuario and pin come from the saved profile. Returns an empty string when the server
    /// recorded it, else its message.
    /// </summary>
    public Task<string> Fichar(MotivoMarcaje motivo, string nombreCliente)
    {
        return Enviar(HttpMethod.Post, "api/fichajes", new
        {
            usuario = Preferences.Get("usuario", ""),
            pin = Preferences.Get("pin", ""),
            motivo = motivo.ToString(),
            cliente = nombreCliente
        });
    }

    async Task<string> Enviar(HttpMethod metodo, string ruta, object? datos)
    {
        var peticion = new HttpRequestMessage(metodo, url.TrimEnd('/') + "/" + ruta);
        if (datos != null)
        {
            peticion.Content = JsonContent.Create(datos, datos.GetType());
        }
        var respuesta = await cliente.SendAsync(peticion);
        respuesta.EnsureSuccessStatusCode();
        return await respuesta.Content.ReadAsStringAsync();
    }
}
