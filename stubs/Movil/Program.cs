// Stand-in for the phone, on the console: starts the app from MauiProgram, prints the top page and
// the alerts as text, and reads one command a line from standard input.
using System.Reflection;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Movil;

var telefono = new Telefono();
telefono.Alerta = a =>
{
    Console.WriteLine($"** {a.Title}: {a.Message}");
    // An alert with no accept button counts as cancel and no line is read, whereas DisplayAlert on
    // a phone waits until the user dismisses it.
    if (a.Accept == null)
        return false;
    Console.WriteLine($"   {a.Accept} (s) / {a.Cancel} (n)?");
    var respuesta = Console.ReadLine();
    Console.WriteLine("> " + respuesta);
    return respuesta?.Trim().ToLower() == "s";
};
telefono.Arrancar();
Console.Write(Consola.Pantalla(telefono.PaginaActual));
string? linea;
while ((linea = Console.ReadLine()) != null && linea.Trim() != "salir")
{
    Console.WriteLine("> " + linea);
    Console.Write(Consola.Orden(telefono, linea) ?? Consola.Pantalla(telefono.PaginaActual));
}

public static class Consola
{
    /// <summary>
    /// The page as text: its title, then each visible element in order.
    /// </summary>
    public static string Pantalla(Page pagina)
    {
        var texto = "== " + (string.IsNullOrEmpty(pagina.Title) ? pagina.GetType().Name : pagina.Title) + "\n";
        foreach (var (e, nombre) in Elementos(pagina))
        {
            texto += e switch
            {
                Label l when !string.IsNullOrEmpty(l.Text) => l.Text + "\n",
                InputView i => $"{nombre}: {i.Text}\n",
                Switch s => $"{nombre}: {(s.IsToggled ? "sí" : "no")}\n",
                CheckBox c => $"{nombre}: {(c.IsChecked ? "sí" : "no")}\n",
                Button b => $"[{(nombre == null ? "" : nombre + ": ")}{b.Text.Trim()}]{(b.IsEnabled ? "" : " (desactivado)")}\n",
                Image i when i.Source is FileImageSource f && i.GestureRecognizers.Count > 0 => $"(icono {f.File})\n",
                Image i when i.Source is StreamImageSource s => $"{nombre}: imagen de {s.Stream(default).Result.Length} bytes\n",
                DrawingView d => $"{nombre}: {d.Lines.Count} líneas\n",
                ListView l => string.Concat((l.ItemsSource ?? Array.Empty<object>()).Cast<object>().Select((item, n) => $"  {n + 1}. {Celda(l, item)}\n")),
                _ => ""
            };
        }
        return texto;
    }

    static string Celda(ListView lista, object item)
    {
        var celda = (ViewCell)lista.ItemTemplate.CreateContent();
        celda.BindingContext = item;
        return string.Join(" | ", Visibles(celda.View).OfType<Label>().Select(l => l.Text));
    }

    /// <summary>
    /// Does one command on the top page and returns null, or says why it changed nothing.
    /// </summary>
    public static string? Orden(Telefono telefono, string linea)
    {
        var partes = linea.TrimStart().Split(' ', 2);
        var resto = partes.Length > 1 ? partes[1] : "";
        var elementos = Elementos(telefono.PaginaActual).ToList();
        Element? Buscar(Func<Element, string?, bool> condicion) => elementos.FirstOrDefault(x => condicion(x.Item1, x.Item2)).Item1;
        Action? accion = null;
        switch (partes[0])
        {
            case "escribir":
                var campo = resto.Split(' ', 2);
                if (Buscar((e, n) => e is InputView && n == campo[0]) is InputView i)
                    accion = () => i.Text = campo.Length > 1 ? campo[1] : "";
                break;
            // A button is found by its x:Name or trimmed text. An icon is found by its file name
            // and tapped by calling its first TapGestureRecognizer's non-public SendTapped through
            // reflection, where a phone raises the tap from a touch.
            case "pulsar":
                if (Buscar((e, n) => e is Button b && (n == resto || b.Text.Trim() == resto)) is IButtonController b)
                    accion = b.SendClicked;
                else if (Buscar((e, n) => e is Image m && m.Source is FileImageSource f && f.File == resto && m.GestureRecognizers.Count > 0) is View v)
                    accion = () => typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!
                        .Invoke(v.GestureRecognizers[0], [v, null]);
                break;
            case "cambiar":
                if (Buscar((e, n) => e is Switch && n == resto) is Switch s)
                    accion = () => s.IsToggled = !s.IsToggled;
                else if (Buscar((e, n) => e is CheckBox && n == resto) is CheckBox c)
                    accion = () => c.IsChecked = !c.IsChecked;
                break;
            case "fila":
                if (Buscar((e, n) => e is ListView) is ListView l && int.TryParse(resto, out int fila)
                    && fila >= 1 && fila <= (l.ItemsSource?.Cast<object>().Count() ?? 0))
                    accion = () => l.NotifyRowTapped(fila - 1, null);
                break;
            case "volver":
                // The phone's back button.
                if (telefono.PaginaActual.Navigation.NavigationStack.Count > 1)
                    accion = () => telefono.PaginaActual.Navigation.PopAsync();
                break;
            case "dibujar":
                // Unlike the toolkit's DrawingView, which records the points a finger touches,
                // this adds one fixed three-point stroke, so every drawn signature is the same.
                if (Buscar((e, n) => e is DrawingView) is DrawingView d)
                    accion = () => d.Lines.Add(new DrawingLine { Points = { new PointF(20, 150), new PointF(150, 100), new PointF(280, 160) } });
                break;
        }
        if (accion == null)
            return $"No hay nada que responda a «{linea.Trim()}» en esta página.\n";
        telefono.Ejecutar(accion);
        return null;
    }

    /// <summary>
    /// The visible elements of the title view and the content, each with its x:Name if it has one.
    /// </summary>
    static IEnumerable<(Element, string?)> Elementos(Page pagina)
    {
        var nombres = pagina.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Where(f => f.GetValue(pagina) is Element)
            .ToDictionary(f => (Element)f.GetValue(pagina)!, f => f.Name);
        var raices = new Element?[] { NavigationPage.GetTitleView(pagina), (pagina as ContentPage)?.Content };
        return raices.OfType<Element>().SelectMany(Visibles).Select(e => (e, nombres.GetValueOrDefault(e)));
    }

    static IEnumerable<Element> Visibles(Element e)
    {
        if (e is VisualElement v && !v.IsVisible)
            return [];
        var hijos = e is ListView ? [] : ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>();
        return hijos.SelectMany(Visibles).Prepend(e);
    }
}
