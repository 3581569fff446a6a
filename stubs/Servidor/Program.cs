// Stand-in for the company's notices API server, which can't be had here. It serves the contract
// that the app's WebServices calls, seeded from datos.json beside it; its state stays in memory.
using System.Text.Json;
using System.Text.Json.Nodes;

ServidorAvisos.Crear(args).Run();

record Usuario(string usuario, string contrasena, string sufijo, string rol, string email, string nombre, string pin, string puesto);
record Credenciales(string usuario, string contrasena);
record Fichaje(string usuario, string pin, string motivo, string cliente);
record Datos(List<Usuario> usuarios, List<JsonObject> avisos);

public static class ServidorAvisos
{
    /// <summary>
    /// Builds the server on http://localhost:5080 unless --urls says otherwise, with the data
    /// loaded afresh.
    /// </summary>
    public static WebApplication Crear(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] == null)
            builder.WebHost.UseUrls("http://localhost:5080");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var datos = JsonSerializer.Deserialize<Datos>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "datos.json")))!;
        var fichajes = new List<(Fichaje f, DateTime hora)>();
        var candado = new object();

        app.MapPost("/api/login", (Credenciales c) =>
        {
            var u = datos.usuarios.FirstOrDefault(x => x.usuario == c.usuario && x.contrasena == c.contrasena);
            // Rejected credentials get an empty body.
            if (u == null)
                return Results.Text("");
            return Results.Json(new { u.usuario, u.sufijo, u.rol, u.email, u.nombre, u.pin, u.puesto });
        });

        app.MapGet("/api/avisos", () =>
        {
            lock (candado)
                return Results.Json(datos.avisos);
        });

        app.MapPut("/api/avisos/{id:int}", (int id, JsonObject aviso) =>
        {
            lock (candado)
            {
                int i = datos.avisos.FindIndex(x => (int)x["id"]! == id);
                if (i < 0)
                    return Results.NotFound();
                aviso["id"] = id;
                datos.avisos[i] = aviso;
                Console.WriteLine($"Aviso {id} guardado: terminado={aviso["terminado"]} notas={aviso["notas"]} " +
                    $"firma presupuesto={Firma(aviso, "presupuesto")} firma conformidad={Firma(aviso, "conformidad")}");
                return Results.Ok();
            }
        });

        app.MapPost("/api/fichajes", (Fichaje f) =>
        {
            lock (candado)
            {
                if (!datos.usuarios.Any(x => x.usuario == f.usuario && x.pin == f.pin))
                    return "Usuario o pin no válido";
                // An entry is open while the user's last record is an Entrada.
                bool abierta = fichajes.LastOrDefault(x => x.f.usuario == f.usuario).f?.motivo == "Entrada";
                if (f.motivo == "Entrada" && abierta)
                    return "Ya hay una entrada abierta";
                if (f.motivo != "Entrada" && !abierta)
                    return "No hay ninguna entrada abierta";
                fichajes.Add((f, DateTime.Now));
                Console.WriteLine($"Fichaje {f.motivo}: {f.usuario} cliente=\"{f.cliente}\" {fichajes[^1].hora:dd/MM/yyyy HH:mm:ss}");
                return "";
            }
        });

        return app;
    }

    static string Firma(JsonObject aviso, string tipo)
    {
        var bytes = aviso["firma" + tipo]?.GetValue<string>();
        return bytes == null ? "ninguna" : $"{Convert.FromBase64String(bytes).Length} bytes del {aviso["fechafirma" + tipo]}";
    }
}
