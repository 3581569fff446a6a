// Stand-in for the phone: it does the part of the MAUI platform that the app needs and no more.
// Its one thread runs the app's work like a UI thread; Ejecutar returns once that work is done.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Movil;

public class Telefono : SynchronizationContext, IDispatcher, IDispatcherProvider, IPreferences, IConnectivity, IFontNamedSizeService, IKeyedServiceProvider
{
    readonly BlockingCollection<(SendOrPostCallback, object?)> cola = new();
    readonly Dictionary<string, object?> preferencias = new();
    int pendientes;
    IServiceProvider servicios = null!;

    public Window Ventana = null!;
    public NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;
    /// <summary>
    /// Answers each alert; true is the accept button.
    /// </summary>
    public Func<AlertArguments, bool> Alerta = a => false;

    public Telefono()
    {
        DispatcherProvider.SetCurrent(this);
        DependencyService.RegisterSingleton<IFontNamedSizeService>(this);
        typeof(Preferences).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [this]);
        typeof(Connectivity).GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [this]);
    }

    public Page PaginaActual => ((NavigationPage)Ventana.Page!).CurrentPage;

    /// <summary>
    /// Starts the app as the phone does, from MauiProgram, and shows its first page.
    /// </summary>
    public void Arrancar()
    {
        Ejecutar(() =>
        {
            var mauiApp = AvisosApp.MauiProgram.CreateMauiApp();
            servicios = mauiApp.Services;
            Ventana = (Window)((IApplication)mauiApp.Services.GetRequiredService<IApplication>()).CreateWindow(null);
            Ventana.DescendantAdded += (s, e) => { if (e.Element is Page p) p.IsPlatformEnabled = true; };
            PaginaActual.IsPlatformEnabled = true;
            var contexto = new MauiContext(this);
            Ventana.Handler = new ManejadorVentana(contexto);
            Ventana.Page!.Handler = new ManejadorPagina();
            Ventana.Page.SendAppearing();
        });
    }

    /// <summary>
    /// Runs an action on the phone's thread and returns once the work it started has finished:
    /// server calls, navigation and alerts.
    /// </summary>
    public void Ejecutar(Action accion)
    {
        var anterior = Current;
        SetSynchronizationContext(this);
        try
        {
            Post(_ => accion(), null);
            while (cola.TryTake(out var tarea, pendientes > 0 ? Timeout.Infinite : 0))
            {
                try
                {
                    tarea.Item1(tarea.Item2);
                }
                catch (Exception ex)
                {
                    // On a phone an unhandled exception closes the app; here too, after showing it.
                    Console.WriteLine("Excepción: " + ex.Message);
                    throw;
                }
            }
        }
        finally
        {
            SetSynchronizationContext(anterior);
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => cola.Add((d, state));
    public override void OperationStarted() => Interlocked.Increment(ref pendientes);
    public override void OperationCompleted()
    {
        Interlocked.Decrement(ref pendientes);
        Post(_ => { }, null);
    }

    public bool IsDispatchRequired => Current != this;
    public bool Dispatch(Action action)
    {
        Post(_ => action(), null);
        return true;
    }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    public IDispatcher? GetForCurrentThread() => this;

    public bool ContainsKey(string key, string? sharedName = null) => preferencias.ContainsKey(key);
    public void Remove(string key, string? sharedName = null) => preferencias.Remove(key);
    public void Clear(string? sharedName = null) => preferencias.Clear();
    public void Set<T>(string key, T value, string? sharedName = null) => preferencias[key] = value;
    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        preferencias.TryGetValue(key, out var valor) && valor is T t ? t : defaultValue;

    public IEnumerable<ConnectionProfile> ConnectionProfiles => [];
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Medium => 16, NamedSize.Large => 20, _ => 14
    };

    /// <summary>
    /// The app's services, plus the alert service that the window's alert manager asks for.
    /// </summary>
    public object? GetService(Type serviceType) => servicios.GetService(serviceType);
    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        serviceKey as string == "Microsoft.Maui.Controls.DisplayAlert"
            ? new Func<Page, AlertArguments, Task<bool>>((p, a) => Task.FromResult(Alerta(a)))
            : servicios.GetKeyedServices(serviceType, serviceKey).LastOrDefault();
    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) => GetKeyedService(serviceType, serviceKey)!;

    class ManejadorVentana(IMauiContext contexto) : ElementHandler<IWindow, object>(ElementHandler.ElementMapper)
    {
        protected override object CreatePlatformElement() => new object();
        public override void SetVirtualView(IElement view)
        {
            SetMauiContext(contexto);
            base.SetVirtualView(view);
        }
    }

    /// <summary>
    /// The navigation page's handler: each navigation it asks for is done at once.
    /// </summary>
    class ManejadorPagina() : ViewHandler<IView, object>(ViewHandler.ViewMapper, new CommandMapper<IView, ManejadorPagina>(ViewHandler.ViewCommandMapper)
    {
        [nameof(IStackNavigation.RequestNavigation)] = (h, v, a) => ((IStackNavigation)v).NavigationFinished(((NavigationRequest)a!).NavigationStack)
    })
    {
        protected override object CreatePlatformView() => new object();
    }
}
