// Stand-in for the agent download server and the log API.
// Usage: Server <folder> [--urls http://127.0.0.1:PORT]
//   GET /<file>              serves <folder>/<file> (update.json, the agent ZIP)
//   POST /api/logs/upload    stores the multipart "file" as
//                            <folder>/uploads/<tenant_id>/<system_id>/<date>/<file name>
using Microsoft.Extensions.FileProviders;

string folder = Path.GetFullPath(args[0]);
var app = WebApplication.Create(args.Skip(1).ToArray());

app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(folder), ServeUnknownFileTypes = true });

app.MapPost("/api/logs/upload", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    string tenant = form["tenant_id"].ToString();
    IFormFile? file = form.Files["file"];
    if (tenant.Length == 0 || file == null)
        return Results.BadRequest("tenant_id and file are required");

    string dir = Path.Combine(folder, "uploads", tenant, form["system_id"].ToString(), form["date"].ToString());
    Directory.CreateDirectory(dir);
    using (FileStream target = File.Create(Path.Combine(dir, Path.GetFileName(file.FileName))))
        await file.CopyToAsync(target);
    return Results.Ok();
});

app.Run();
