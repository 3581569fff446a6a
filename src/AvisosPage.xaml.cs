/*
 * Fetches notices from a web service each time the page appears and deserializes the JSON into a
 * list. It then shows either every notice or only those whose operator name matches the stored
 * "nombre" preference, depending on the switch. Tapping a notice opens its detail page, and the
 * settings icon opens the configuration page.
 */
using System.Text.Json;

namespace AvisosApp;

public partial class AvisosPage : ContentPage
{
    List<Aviso> ListaAvisos;    // Lista COMPLETA de avisos
    List<Aviso> ListaAvisosFiltrados; //Lista de avisos en los que coincide nombreoperario con la preferencia nombre
	public AvisosPage()
	{
		InitializeComponent();
	}
    protected async override void OnAppearing()
    {
         base.OnAppearing();
        NavigationPage.SetHasBackButton(this, false);
        await LlamarWebService(); // Trae TODOS los avisos desde la API
        await LlenarLista();      // Filtra según el interruptor y muestra la lista
    }
    private void OnConfigIconTapped(object sender, EventArgs e)
    {
        Navigation.PushAsync(new ConfigPage());
    }
    private async void Switch_Toggled_Todos(object sender, ToggledEventArgs e)
    {
        await LlenarLista();
    }

    async Task LlamarWebService()
    {
        try
        {
            WebServices webServices = new WebServices();
            string respuesta = await webServices.DameAvisos();

            var opciones = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // If the call or deserialization throws, the previous list is kept, which is still
            // null on the first load.
            ListaAvisos = JsonSerializer.Deserialize<List<Aviso>>(respuesta, opciones)!;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "Cerrar");
        }
    }

    async Task LlenarLista()
    {
        if (Switch_Todos.IsToggled == false)
        {
            // The null guard covers a failed first fetch, which then yields an empty filtered
            // list.
            ListaAvisosFiltrados = (ListaAvisos ?? new List<Aviso>())
                .Where(x => x.nombreoperario == Preferences.Get("nombre", ""))
                .ToList();
        }
        else
        {
            // No copy is made, so this can be null if the fetch failed.
            ListaAvisosFiltrados = ListaAvisos;

        }
        lst.ItemsSource = ListaAvisosFiltrados;
    }

    private void lst_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        if (e.Item == null)
            return;

        Navigation.PushAsync(new AvisoPage((Aviso)e.Item));
    }
}
