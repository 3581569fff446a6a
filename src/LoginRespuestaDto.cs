namespace AvisosApp;

/// <summary>
/// Profile returned by a successful login; LoginPage saves each field in Preferences.
/// </summary>
public class LoginRespuestaDto
{
    public string usuario { get; set; }
    public string sufijo { get; set; }
    public string rol { get; set; }
    public string email { get; set; }
    public string nombre { get; set; }
    public string pin { get; set; }
    public string puesto { get; set; }
}
