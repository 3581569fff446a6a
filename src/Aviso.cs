namespace AvisosApp;

/// <summary>
/// Notice as the API sends it; id is the key that ModificarAviso sends back.
/// </summary>
public class Aviso
{
    public int id { get; set; }
    public string nombre { get; set; }
    public string nombreoperario { get; set; }
    public string estado { get; set; }
    public string terminado { get; set; }
    public string importe { get; set; }
    public string solicitud { get; set; }
    public string presupuesto { get; set; }
    public string notas { get; set; }
    public DateTime fecha { get; set; }
    public DateTime? fechafirmapresupuesto { get; set; }
    public DateTime? fechafirmaconformidad { get; set; }
    public byte[]? firmapresupuesto { get; set; }
    public byte[]? firmaconformidad { get; set; }
}
