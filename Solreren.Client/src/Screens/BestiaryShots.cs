using System.Numerics;
using System.Text.Json;
using Solreren.Client.Render;
using Solreren.Protocol;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Solreren.Client.Screens;

/// <summary>
/// The monster encyclopaedia's picture of each one, taken rather than drawn by hand: off the pack's own
/// art where the pack has one, off a stand-in rig or a plain shape where it has none — and an index that
/// says which is which. Driven by `solreren-server bestiary`'s list, one monster a frame, into a folder.
/// </summary>
public sealed class BestiaryShots : IScreen
{
    // The visual pack's stand-in rigs: a monster drawn with one of these is marked as a stand-in in the index.
    private static readonly HashSet<string> StandIns = new() { "Knight", "Barbarian", "Mage", "Rogue", "Rogue_Hooded" };

    private readonly App _app;
    private readonly string _out;
    private readonly List<Kind> _kinds = new();
    private readonly List<object> _index = new();
    private int _next = -1;
    private const int Size = 256;

    private sealed record Kind(int Id, string Name, string Family, string Category);

    public BestiaryShots(App app)
    {
        _app = app;
        // The folder is the --bestiary value, unless that value is empty or the bare flag "true".
        _out = app.Args.TryGetValue("bestiary", out var d) && d.Length > 0 && d != "true" ? d : "bestiary";
        Directory.CreateDirectory(_out);
        // Without a list, the kinds stay empty. The first frame then writes an empty index and
        // quits.
        if (app.Args.TryGetValue("monsters", out var list) && File.Exists(list))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(list));
            foreach (var e in doc.RootElement.EnumerateArray())
                _kinds.Add(new(e.GetProperty("id").GetInt32(), e.GetProperty("name").GetString() ?? "",
                    e.GetProperty("family").GetString() ?? "",
                    e.TryGetProperty("category", out var c) ? c.GetString() ?? "" : ""));
        }
        else Console.Error.WriteLine("--monsters FILE is wanted: the list from `solreren-server bestiary --out FILE`");
    }

    /// <summary>A foe as the game builds it: the casters, known by their names, stand off at range.</summary>
    private static DelveFighter Fighter(Kind k)
    {
        var n = k.Name;
        // Casters are found only by substrings of the name. The flag also sets the 5-versus-1
        // argument below.
        bool caster = n.Contains("Shaman") || n.Contains("Cultist") || n.Contains("Necromancer") || n.Contains("Lich")
            || n.Contains("Wisp") || n.Contains("Siren") || n.Contains("Banshee") || n.Contains("Mind")
            || n.Contains("Brain") || n.Contains("Eye") || n.Contains("Pixie");
        return new DelveFighter(0, n, "monster", "foe", 1, 0, 0, 1, 1, 0, 0, 0, 0, true, true, false, false, 0,
            null, k.Family, caster ? 5 : 1, false, null, null, null, false, false, null,
            null, null, -1, caster, n, null, null);
    }

    public void Frame()
    {
        if (_next < 0) _next = 0;
        ClearBackground(new Color(40, 44, 52, 255));
        if (_next >= _kinds.Count)
        {
            File.WriteAllText(Path.Combine(_out, "index.json"), JsonSerializer.Serialize(_index, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"bestiary: {_kinds.Count} pictures in {_out}");
            _app.Quit = true;
            return;
        }
        // One monster is shot per frame, and the index advances before drawing.
        var k = _kinds[_next++];
        var f = Fighter(k);
        var look = Figures.Any ? Looks.Of(f) : null;
        // A look the figures lack falls back to a plain shape and is marked "shape".
        if (look != null && !Figures.Has(look)) look = null;   // not a rig the showing has — a shape stands in
        string drawn = look == null ? "shape" : StandIns.Contains(look.Rig) ? "stand-in" : "own";
        // The camera is chosen for the figure: its size and reach set how much of the frame it takes.
        int rw = GetScreenWidth(), rh = GetScreenHeight();
        // The figure's square is 4/5 of the smaller side, so 1280×720 gives 576 px.
        int target = Math.Min(rw, rh) * 4 / 5;
        bool small = look != null && Creatures.Is(look.Rig);
        bool scurry = small && look!.Motion == "scurry";
        // Scurrying small creatures are scaled up the most, and a shape gets a fixed 1.6.
        float size = look == null ? 1.6f : small ? 1.15f * look.Scale * (scurry ? 2.1f : 1.25f) : 2f * look.Scale;
        float reach = MathF.Max(small ? 0.9f : 1.7f, size * 1.15f);
        var cam = new Camera3D(new Vector3(MathF.Sin(0.55f) * 8f, 2.6f + size * 0.35f, MathF.Cos(0.55f) * 8f),
            new(0, size * 0.42f, 0), Vector3.UnitY, reach * rh / target, CameraProjection.Orthographic);
        BeginMode3D(cam);
        DrawCylinder(new Vector3(0, -0.05f, 0), 0.55f, 0.55f, 0.05f, 20, new Color(70, 76, 88, 255));
        if (look != null)
        {
            string anim = look.Idle;
            double age = 0.4;
            // "--pose Anim:seconds" shows that animation at that age instead of 0.4 s into idle.
            if (_app.Args.TryGetValue("pose", out var poseArg) && poseArg.Contains(':'))
            {
                anim = poseArg[..poseArg.IndexOf(':')];
                age = double.Parse(poseArg[(poseArg.IndexOf(':') + 1)..], System.Globalization.CultureInfo.InvariantCulture);
            }
            // Only idle loops, and death animations hold their last frame.
            var pose = new Pose { Anim = anim, Start = GetTime() - age, Loop = anim == look.Idle, Hold = anim.StartsWith("Death") };
            Figures.Draw(look, pose, Vector3.Zero, scurry ? 2.05f : 0.25f, new Color(255, 255, 255, 255));
        }
        else DelveScreen.Monster(f, System.Numerics.Vector2.Zero, 0.6f, false);
        EndMode3D();
        // The middle of the screen is cut out, measured in the read-back image's own pixels, and resized to
        // the shot's edge before it is kept.
        Rlgl.DrawRenderBatchActive();
        var img = LoadImageFromScreen();
        // The read-back image can be larger than the window, so the crop is scaled to its pixels.
        float scale = (float)img.Width / rw;
        ImageCrop(ref img, new(((rw - target) / 2f) * scale, ((rh - target) / 2f) * scale, target * scale, target * scale));
        ImageResize(ref img, Size, Size);
        ExportImage(img, Path.Combine(_out, $"{k.Id}.png"));
        UnloadImage(img);
        _index.Add(new { k.Id, k.Name, k.Family, k.Category, Drawn = drawn, Rig = look?.Rig, Main = look?.Main, Off = look?.Off });
    }
}
