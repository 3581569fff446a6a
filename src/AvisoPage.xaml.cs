/*
 * Shows one Aviso, lets the user edit its notes, mark it finished, open signature pages and clock
 * in or out. The item is shared with FirmaPage, which may change it, and PintaPantalla repaints
 * from it on every appearance. Saving sends the whole item through WebServices.ModificarAviso and
 * pops the page only on success. Clocking in or out sends the item's nombre to WebServices.Fichar.
 */
namespace AvisosApp;
public partial class AvisoPage : ContentPage
{
    Aviso item;
    public AvisoPage(Aviso item)
	{
		InitializeComponent();
        this.item = item;
		txtNotas.Text = item.notas;
    }
	protected override void OnAppearing()
	{
		// Repaints on every appearance, so returning from FirmaPage shows any signature dates it
		// set on the shared item. The notes are filled once, in the constructor, so text typed
		// before opening FirmaPage is kept.
		PintaPantalla();
	}

	private void PintaPantalla()
	{
		lblNombreOperario.Text = item.nombreoperario;
        lblNombre.Text = item.nombre;
		lblEstado.Text = item.estado;
		lblTerminado.Text = item.terminado;
		lblImporte.Text= item.importe;
		lblFecha.Text = item.fecha.ToString("dd/MM/yy");
		lblSolicitud.Text = item.solicitud;
		lblPresupuesto.Text = item.presupuesto;

		// A null signature date shows as empty text; a set date shows as dd/MM/yy.
		lblFechaFirmaConformidad.Text = item.fechafirmaconformidad != null ? item.fechafirmaconformidad.Value.ToString("dd/MM/yy") : "";
		lblFechaFirmaPresupuesto.Text =item.fechafirmapresupuesto != null ? item.fechafirmapresupuesto.Value.ToString("dd/MM/yy") : "";
	}

	private async void ButGrabar_Clicked(object sender, EventArgs e)
	{
		// The entry's text is copied into the item only here, so finishing the parte saves the
		// notes the item already held.
		item.notas = txtNotas.Text;
		await GrabarAvisoYvolver();
    }

	private async Task GrabarAvisoYvolver()
	{
		try
		{
			WebServices webServices = new WebServices();
			await webServices.ModificarAviso(item);
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error modificar aviso", ex.Message, "Cerrar");
			// The alert is awaited before returning, and the page is only popped after a
			// successful save.
			return;
		}
		await this.Navigation.PopAsync();
	}

	private async void ButTerminarParte_Clicked(object sender, EventArgs e)
	{
		if (!await DisplayAlert("Aviso", "¿Desea terminar el parte?", "Sí", "No"))
		{
			return;
		}
		// The flag is set on the shared item before saving, so if the save fails it stays "SI" in
		// memory while the page remains open.
		item.terminado = "SI";
		await GrabarAvisoYvolver();

    }

	private async void ButFirmaPresupuesto_Clicked(object sender, EventArgs e)
	{
		await this.Navigation.PushAsync(new FirmaPage(TipoFirma.Presupuesto,item));
	}

	private async void ButFirmaConformidad_Clicked(object sender, EventArgs e)
	{
		await this.Navigation.PushAsync(new FirmaPage(TipoFirma.Conformidad, item));
	}

	private async void ButFicharEntrada_Clicked(object sender, EventArgs e)
	{
		await Fichar(MotivoMarcaje.Entrada);
    }

	private async void ButFicharSalida_Clicked(object sender, EventArgs e)
	{
		await Fichar(MotivoMarcaje.Salida);
	}

	private async Task Fichar(MotivoMarcaje motivoMarcaje)
	{
		try
		{
			WebServices webServices = new WebServices();

			string respuesta = await webServices.Fichar(motivoMarcaje,item.nombre);
			// An empty reply means success; any other reply is shown to the user as the error
			// text.
			if (respuesta != "")
			{
                await DisplayAlert("Error fichaje", respuesta, "Cerrar");
                return;
            }
		}
		catch (Exception ex)
		{
            await DisplayAlert("Error fichaje", ex.Message, "Cerrar");
            return;
		}
        await DisplayAlert("Fichaje", "Fichaje realizado correctamente", "Cerrar");
    }


}
