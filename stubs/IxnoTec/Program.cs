// Stand-in for the IxnoTec image service (https://www.ixnotec.com/), which is not here: a small working
// replacement that keeps everything in memory and knows the one account given at start:
//   dotnet run --project stubs/IxnoTec -- --urls http://127.0.0.1:5080 --user me@example.com --password secret
var app = WebApplication.Create(args);
string? user = app.Configuration["user"], password = app.Configuration["password"];
var sets = new List<ImageSet>();
var images = new List<Image>();
var registrations = new List<Registration>();

bool SignedIn(string? tooluser, string? toolpw) => tooluser == user && toolpw == password;

app.MapPost("/api/v1/tool/verify_login", (Login login) =>
    SignedIn(login.tooluser, login.toolpw) ? Results.Ok() : Results.StatusCode(403));

app.MapPost("/api/v1/tool/upload_image", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (!SignedIn(form["tooluser"], form["toolpw"])) return Results.StatusCode(403);
    var file = form.Files["image"];
    if (file == null) return Results.BadRequest();
    var copy = new MemoryStream();
    await file.CopyToAsync(copy);
    var bytes = copy.ToArray();
    lock (sets)
    {
        var set = sets.Find(s => s.Name == form["imageset"]);
        if (set == null) sets.Add(set = new ImageSet(sets.Count + 1, form["imageset"].ToString(), new List<Image>()));
        var image = set.Images.Find(i => (form["sfed"] == "1" && i.FileName == file.FileName) ||
                                         (form["qopt"] == "1" && i.Bytes.SequenceEqual(bytes)));
        if (image == null)
        {
            images.Add(image = new Image(images.Count + 1, file.FileName, bytes));
            set.Images.Add(image);
        }
        return Results.Text($"OK {image.Id} {set.Id}");
    }
});

app.MapPost("/api/v1/tool/create_usco_registration", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (!SignedIn(form["tooluser"], form["toolpw"])) return Results.StatusCode(403);
    lock (sets)
    {
        var chosen = form["image_ids[]"].Select(id => images.Find(i => i.Id.ToString() == id)).ToList();
        if (chosen.Contains(null)) return Results.BadRequest();
        registrations.Add(new Registration(registrations.Count + 1, form["title"].ToString(), chosen!));
        return Results.Text($"OK {request.Scheme}://{request.Host}{request.PathBase}/usco_registration/{registrations.Count}");
    }
});

string Describe(Image i) => $"  image {i.Id} {i.FileName} {i.Bytes.Length} bytes\n";

app.MapGet("/", () =>
{
    lock (sets) return string.Concat(sets.Select(s => $"image set {s.Id} {s.Name}\n" + string.Concat(s.Images.Select(Describe))));
});

app.MapGet("/usco_registration/{id:int}", (int id) =>
{
    lock (sets)
    {
        var registration = registrations.Find(r => r.Id == id);
        return registration == null
            ? Results.NotFound()
            : Results.Text($"registration {id} {registration.Title}\n" + string.Concat(registration.Images.Select(Describe)));
    }
});

app.Run();

record Login(string? tooluser, string? toolpw);
record Image(int Id, string FileName, byte[] Bytes);
record ImageSet(int Id, string Name, List<Image> Images);
record Registration(int Id, string Title, List<Image> Images);
