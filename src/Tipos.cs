/*
 * Whether a clock record enters or leaves, and which of a notice's two signatures is meant.
 */
namespace AvisosApp;

public enum MotivoMarcaje
{
    Entrada,
    Salida
}

public enum TipoFirma
{
    Presupuesto,
    Conformidad
}
