/*
 * Login screen that enables the login button only when both fields hold at least three characters
 * after trimming. It checks network access, sends the credentials through WebServices.Login and,
 * on a non-empty response, deserializes it into LoginRespuestaDto and stores each profile field in
 * Preferences before pushing AvisosPage. An empty response or any exception clears the same seven
 * preference keys and shows an alert. The stay-signed-in choice is kept under
 * "mantenersesioniniciada", which OnAppearing reads.
 */
using System.Text.Json;

namespace AvisosApp;

public partial class LoginPage : ContentPage
{
    /// <summary>
    /// Lives only as long as this page instance, so a new LoginPage starts false and will
    /// auto-navigate again if the flag is set.
    /// </summary>
    bool sesionComprobada;

    public LoginPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// If the stay-signed-in flag was saved by an earlier successful login, the login screen is
    /// skipped and the notices page opens directly, once, so going back from it
    /// shows this page.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Stops the spinner whenever the page reappears, for example after going back from
        // AvisosPage.
        activityIndicator.IsRunning = false;
        var mantenerSesionIniciada = Preferences.Get("mantenersesioniniciada", false);
        if (!sesionComprobada && mantenerSesionIniciada)
        {
            sesionComprobada = true;
            Preferences.Set("mantenersesioniniciada", true);
            await Navigation.PushAsync(new AvisosPage());
        }
    }

    private void Entry_Focused(object? sender, FocusEventArgs e)
    {
        ModifyStrokeColor();
    }

    private void Entry_Unfocused(object? sender, FocusEventArgs e)
    {
        ModifyStrokeColor();
    }

    /// <summary>
    /// Both borders are recomputed on every focus change, so the entry that lost focus turns grey
    /// and the focused one turns blue.
    /// </summary>
    private void ModifyStrokeColor()
    {
        var focusedColor = new SolidColorBrush(Color.FromArgb("#6797CE"));
        var unfocusedColor = new SolidColorBrush(Color.FromArgb("#c7cdd2"));
        RectangleUsuario.Stroke = EntryUsuario.IsFocused ? focusedColor : unfocusedColor;
        RectangleContraseña.Stroke = EntryContraseña.IsFocused ? focusedColor : unfocusedColor;
    }

    private void EntryTextChanged(object? sender, TextChangedEventArgs e)
    {
        Validate();
    }

    private void Validate()
    {
        LoginButton.IsEnabled =
            ValidateField(EntryUsuario.Text) &&
            ValidateField(EntryContraseña.Text);
    }

    /// <summary>
    /// Null or blank text fails first. " ab " trims to "ab" (length 2) and fails, while "a b" keeps
    /// length 3 and passes.
    /// </summary>
    private bool ValidateField(string field)
    {
        if (string.IsNullOrWhiteSpace(field))
            return false;

        if (field.Trim().Length < 3)
        {
            return false;
        }

        return true;
    }

    private async void LoginButton_Clicked(object sender, EventArgs e)
    {

        if (Connectivity.NetworkAccess == NetworkAccess.None)
        {
            await DisplayAlert("Sin conexión", "Para continuar necesitas conexión a internet.", "Cerrar");
            return;
        }

        // Text stays null until the entry is first edited; whitespace-only text is not caught
        // here.
        if (EntryUsuario.Text == null)
        {
            await DisplayAlert("Alerta", "Debes introducir un usuario", "Cerrar");
            return;
        }

        if (EntryContraseña.Text == null)
        {
            await DisplayAlert("Alerta", "Debes introducir una contraseña", "Cerrar");
            return;
        }

        bool validacionOk = await ValidarUsuario();
        if (validacionOk)
        {
            // The flag is written on every successful login, so unchecking the box clears an
            // earlier stay-signed-in choice.
            if (chkMantenerSesionIniciada.IsChecked)
            {
                Preferences.Set("mantenersesioniniciada", true);
            }
            else
            {
                Preferences.Set("mantenersesioniniciada", false);
            }
            activityIndicator.IsRunning = false;
            await Navigation.PushAsync(new AvisosPage());
        }
    }

    /// <summary>
    /// Returns true only when Login yields a non-empty string, and stops the spinner on every path
    /// before any alert or return.
    /// </summary>
    private async Task<bool> ValidarUsuario()
    {
        activityIndicator.IsRunning = true;
        try
        {
            WebServices oWS = new WebServices();
            string resultado = await oWS.Login(EntryUsuario.Text, EntryContraseña.Text);
            if (String.IsNullOrEmpty(resultado))
            {
                // Blanks the stored profile so values from an earlier login don't remain after a
                // rejected one.
                Preferences.Set("usuario", "");
                Preferences.Set("sufijo", "");
                Preferences.Set("rol", "");
                Preferences.Set("email", "");
                Preferences.Set("nombre", "");
                Preferences.Set("pin", "");
                Preferences.Set("puesto", "");
                activityIndicator.IsRunning = false;
                await DisplayAlert("Alerta", "Usuario o contaseña no válido", "Ok");
                return false;
            }
            else
            {
                // Invalid JSON, or a response of null that makes the ! dereference fail, throws
                // into the catch below and is reported as a connection error.
                LoginRespuestaDto? oLoginRespuesta = JsonSerializer.Deserialize<LoginRespuestaDto>(resultado);
                Preferences.Set("usuario", oLoginRespuesta!.usuario);
                Preferences.Set("sufijo", oLoginRespuesta.sufijo);
                Preferences.Set("rol", oLoginRespuesta.rol);
                Preferences.Set("email", oLoginRespuesta.email);
                Preferences.Set("nombre", oLoginRespuesta.nombre);
                Preferences.Set("pin", oLoginRespuesta.pin);
                Preferences.Set("puesto", oLoginRespuesta.puesto);
                activityIndicator.IsRunning = false;
                return true;
            }
        }
        catch (Exception ex)
        {
            Preferences.Set("usuario", "");
            Preferences.Set("sufijo", "");
            Preferences.Set("rol", "");
            Preferences.Set("email", "");
            Preferences.Set("nombre", "");
            Preferences.Set("pin", "");
            Preferences.Set("puesto", "");
            activityIndicator.IsRunning = false;
            // The exception message is shown to the user as-is.
            await DisplayAlert("Error de conexión", ex.Message, "Ok");
            return false;
        }
    }
}
