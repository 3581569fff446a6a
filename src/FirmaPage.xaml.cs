/*
 * Shows or captures one signature, of the kind chosen by the caller, for a notice, and saves it
 * through a web service. The constructor uses the stored date of that kind to show either the
 * saved image with its date or the empty drawing area, and the new-signature button switches to
 * drawing. Saving goes through GrabarImagenNueva, which writes the drawn image bytes and the
 * current time into the matching pair of fields on the notice, then GrabarAviso sends the whole
 * notice. The page is popped only when that send reports success.
 */
namespace AvisosApp;

public partial class FirmaPage : ContentPage
{
    /// <summary>
    /// Notice whose signature fields are read when the page is built and overwritten in place on
    /// save.
    /// </summary>
    Aviso aviso;
    /// <summary>
    /// Chooses which date and image pair is used; any value other than Presupuesto or Conformidad
    /// touches neither pair.
    /// </summary>
    TipoFirma tipoFirma;

    public FirmaPage(TipoFirma tipoFirma, Aviso aviso)
    {
		InitializeComponent();
        this.tipoFirma = tipoFirma;
        this.aviso = aviso;
        // The enum name becomes part of the title, so Presupuesto gives "Firma Presupuesto".
        this.Title = "Firma " + tipoFirma.ToString();
        lblCliente.Text = aviso.nombre;
        // The presence of the date, not of the image bytes, decides whether the stored signature
        // is shown or drawing starts.
        if(tipoFirma == TipoFirma.Presupuesto)
        {
            if (aviso.fechafirmapresupuesto != null)
            {
                // Formats as two-digit day, month and year separated by slashes.
                lblFechaFirma.Text = ((DateTime)aviso.fechafirmapresupuesto).ToString("dd/MM/yy");
                // FromStream takes a factory, so a new stream over the same byte array is created
                // each time the image is loaded.
                imagenFirma.Source = ImageSource.FromStream(() => new MemoryStream(aviso.firmapresupuesto));
                divFirmar.IsVisible = false;
                divVerfirma.IsVisible = true;
            }
            else
            {
                lblFechaFirma.Text = "";
                divFirmar.IsVisible = true;
                divVerfirma.IsVisible = false;
            }

        }
        if (tipoFirma == TipoFirma.Conformidad)
        {
            if (aviso.fechafirmaconformidad != null)
            {
                lblFechaFirma.Text = ((DateTime)aviso.fechafirmaconformidad).ToString("dd/MM/yy");
                imagenFirma.Source = ImageSource.FromStream(() => new MemoryStream(aviso.firmaconformidad));
                divFirmar.IsVisible = false;
                divVerfirma.IsVisible = true;
            }
            else
            {
                lblFechaFirma.Text = "";
                divFirmar.IsVisible = true;
                divVerfirma.IsVisible = false;
            }
        }

    }

    /// <summary>
    /// Only switches panels; the stored signature stays on the notice until a save replaces it.
    /// </summary>
    void OnNuevaFirmaClicked(object sender, EventArgs e)
    {
        divFirmar.IsVisible = true;
        divVerfirma.IsVisible = false;
    }

    void OnClearSignatureClicked(object sender, EventArgs e)
    {
        // Handle clear signature functionality.
        drawingView.Clear();
    }

    /// <summary>
    /// Event handlers must be async void; awaiting keeps the save steps in order.
    /// </summary>
    async void OnSaveSignatureClicked(object sender, EventArgs e)
    {
        // Handle save signature functionality.
        await GrabarImagenNueva();
    }

    async Task GrabarImagen()
    {
        // An empty drawing, once confirmed, sets both fields of the chosen kind to null and sends
        // the notice that way, then leaves.
        if (drawingView.Lines.Count == 0)
        {
            var si = await DisplayAlert("Firma", "¿Desea grabar la firma en blanco?", "Sí", "No");
            if (!si)
            {
                return;
            }
            else
            {
                if (tipoFirma == TipoFirma.Presupuesto)
                {
                    aviso.fechafirmapresupuesto = null;
                    aviso.firmapresupuesto = null;
                }
                if (tipoFirma == TipoFirma.Conformidad)
                {
                    aviso.fechafirmaconformidad = null;
                    aviso.firmaconformidad = null;
                }
                if (await GrabarAviso())
                {
                    await Navigation.PopAsync();
                }

                return;
            }

        }

        // Asks for a 300 by 300 image of the drawing; a null stream means no image was produced,
        // and nothing on the notice is changed.
        using var imageStream = await drawingView.GetImageStream(300, 300, new CancellationToken());
        if (imageStream == null)
        {
            await DisplayAlert("Firma", "Error al guardar la firma", "OK");
            return;
        }

        if (tipoFirma == TipoFirma.Presupuesto)
        {
            aviso.fechafirmapresupuesto = DateTime.Now;
            aviso.firmapresupuesto = ConvertStreamToByteArray(imageStream);
        }
        if (tipoFirma == TipoFirma.Conformidad)
        {
            aviso.fechafirmaconformidad = DateTime.Now;
            aviso.firmaconformidad = ConvertStreamToByteArray(imageStream);
        }
        if (await GrabarAviso())
        {
            await Navigation.PopAsync();
        }
    }
    /// <summary>
    /// Path used by the save button; same flow as GrabarImagen but copies the image into a local
    /// buffer itself.
    /// </summary>
    async Task GrabarImagenNueva()
    {
        if (drawingView.Lines.Count == 0)
        {
            var si = await DisplayAlert("Firma", "¿Desea grabar la firma en blanco?", "Sí", "No");
            if (!si)
            {
                return;
            }
            else
            {
                if (tipoFirma == TipoFirma.Presupuesto)
                {
                    aviso.fechafirmapresupuesto = null;
                    aviso.firmapresupuesto = null;
                }
                if (tipoFirma == TipoFirma.Conformidad)
                {
                    aviso.fechafirmaconformidad = null;
                    aviso.firmaconformidad = null;
                }
                if (await GrabarAviso())
                {
                    await Navigation.PopAsync();
                }

                return;
            }

        }
        using (MemoryStream memoryStream = new MemoryStream())
        {
            using Stream imageStream = await drawingView.GetImageStream(300, 300, new CancellationToken());

            if (imageStream == null)
            {
                await DisplayAlert("Firma", "Error al guardar la firma", "OK");
                return;
            }

            // Copies the whole image into memory before the using blocks dispose the source
            // stream.
            imageStream.CopyTo(memoryStream);
            byte[] firma = memoryStream.ToArray();

            // Date and bytes are set together so the constructor's date check always finds an
            // image after a successful save.
            if (tipoFirma == TipoFirma.Presupuesto)
            {
                aviso.fechafirmapresupuesto = DateTime.Now;
                aviso.firmapresupuesto = firma;
            }
            if (tipoFirma == TipoFirma.Conformidad)
            {
                aviso.fechafirmaconformidad = DateTime.Now;
                aviso.firmaconformidad = firma;
            }
        }
        // The page closes only after the server call returns; if GrabarAviso fails, PopAsync is
        // skipped and the page stays open.
        if (await GrabarAviso())
        {
            await Navigation.PopAsync();
        }
    }

    /// <summary>
    /// Reads from the stream's current position to its end and returns those bytes as a new array;
    /// null input throws.
    /// </summary>
    public static byte[] ConvertStreamToByteArray(Stream inputStream)
    {
        if (inputStream == null)
        {
            throw new ArgumentNullException(nameof(inputStream));
        }

        using (MemoryStream memoryStream = new MemoryStream())
        {
            inputStream.CopyTo(memoryStream);
            return memoryStream.ToArray();
        }
    }

    async Task<bool> GrabarAviso()
    {
        try
        {
            // A new service object is created for each send.
            var ws = new WebServices();
            await ws.ModificarAviso(aviso);
        }
        catch (Exception ex)
        {

            await DisplayAlert("Error modificar aviso",ex.Message,"Cerrar");
            // False after the alert so callers never navigate away as if the save succeeded,
            // though the notice fields are already changed locally.
            return false;
        }
        return true;

    }

}
