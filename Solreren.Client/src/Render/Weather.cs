namespace Solreren.Client.Render;

using System.Numerics;
using Raylib_cs;

/// <summary>The sky over the town: the caption's words for the
/// server's sky word, and the rain, snow or mist laid over the picture
/// in 2D once the 3D picture is drawn.</summary>
public static class Weather
{
    /// <summary>
    /// A sky word with no caption of its own is shown as it stands.
    /// </summary>
    public static string Words(string sky) => sky switch
    {
        "clear" => "Clear skies",
        "cloudy" => "Cloudy",
        "rain" => "Rain",
        "storm" => "Storm",
        "snow" => "Snow",
        "fog" => "Fog",
        _ => sky,
    };

    /// <summary>The weather over the picture rect at <paramref name="time"/>
    /// seconds; nothing for a clear sky. Each drop or flake keeps its own
    /// place and pace from its index, so nothing is kept between frames.</summary>
    public static void Draw(Rectangle r, string? sky, float time)
    {
        // This returns before the scissor begins, so every scissor that is begun is also ended at
        // the bottom.
        if (sky is null or "clear") return;
        // There is one drop or flake per 1500 square pixels, so a 900×600 picture gets 360. A
        // storm draws twice as many.
        int n = (int)(r.Width * r.Height / 1500);
        Raylib.BeginScissorMode((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
        switch (sky)
        {
            case "cloudy":
                Raylib.DrawRectangleRec(r, new Color(60, 64, 72, 40));
                break;
            case "rain" or "storm":
                bool storm = sky == "storm";
                Raylib.DrawRectangleRec(r, new Color(20, 24, 36, storm ? 90 : 45));
                // a streak falls the picture's height in about half a second, along its slant
                for (int i = 0; i < (storm ? n * 2 : n); i++)
                {
                    // Each streak falls 1.6 to 2.6 picture heights a second. Its phase comes from
                    // its index, so the streaks are spread out and not in step.
                    float fall = Wrap(R(i, 2) + time * (1.6f + R(i, 3))), y = r.Y + fall * r.Height;
                    // The drop moves left a quarter of what it has fallen, matching the streak's
                    // slant of 4 across for 16 down. Wrap keeps it in the picture when this goes
                    // below zero.
                    float x = r.X + Wrap(R(i, 1) - fall * r.Height / 4 / r.Width) * r.Width;
                    Raylib.DrawLineV(new Vector2(x, y), new Vector2(x - 4, y + 16), new Color(190, 200, 220, 120));
                }
                // now and then the storm's lightning lights the whole picture
                if (storm && Wrap(time / 7) < 0.02f) Raylib.DrawRectangleRec(r, new Color(230, 235, 255, 110));
                break;
            case "snow":
                for (int i = 0; i < n; i++)
                {
                    // A flake sways at most 1% of the width either way, and the index offsets each
                    // flake's phase.
                    float x = r.X + Wrap(R(i, 1) + 0.01f * MathF.Sin(time * 0.8f + i)) * r.Width;
                    // Flakes fall 0.05 to 0.1 heights a second, taking 10 to 20 seconds to cross.
                    float y = r.Y + Wrap(R(i, 2) + time * (0.05f + 0.05f * R(i, 3))) * r.Height;
                    Raylib.DrawCircleV(new Vector2(x, y), 1.2f + 1.6f * R(i, 4), new Color(245, 248, 255, 210));
                }
                break;
            case "fog":
                Raylib.DrawRectangleRec(r, new Color(200, 204, 210, 70));
                // slow banks of mist drift across, soft-edged, drawn twice so they wrap round
                for (int i = 0; i < 5; i++)
                {
                    // Bank i drifts at 0.006×(i+1) widths a second, so lower banks move faster.
                    float x = r.X + Wrap(R(i, 5) + time * 0.006f * (i + 1)) * r.Width;
                    // The five banks sit at 25%, 40%, 55%, 70% and 85% of the height.
                    int y = (int)(r.Y + r.Height * (0.25f + 0.15f * i));
                    for (int k = 1; k <= 4; k++)
                        foreach (var at in new[] { x, x - r.Width })
                            Raylib.DrawEllipse((int)at, y, r.Width * 0.1f * k, r.Height * 0.025f * k, new Color(215, 218, 222, 22));
                }
                break;
        }
        Raylib.EndScissorMode();
    }

    // A steady 0..1 for a drop and a salt.
    private static float R(int i, int salt) => (uint)(i * 73856093 ^ salt * 19349663) * 2654435761u % 10000u / 10000f;

    /// <summary>
    /// This is the fractional part, and it also works for negatives: -0.3 becomes 0.7.
    /// </summary>
    private static float Wrap(float v) => v - MathF.Floor(v);
}
