/*
 * Checks an artwork against a chosen screen shape and minimum resolution; "all" and "any" turn
 * each check off.
 */
namespace LansaZa.Api.Services;

public sealed record ArtScreenFilter(string Screen = "all", string Quality = "any")
{
  public bool Active => Screen != "all" || Quality != "any";

  public bool Valid =>
    Screen is "all" or "wide" or "ultrawide" or "classic" or "portrait" or "square"
      && Quality is "any" or "hd" or "4k" or "8k";

  public bool Matches(ArtWork work)
  {
    if (!Active) return true;
    if (work.Width <= 0 || work.Height <= 0) return false;

    var target = Screen switch
    {
      "wide" => 16.0 / 9,
      "ultrawide" => 21.0 / 9,
      "classic" => 4.0 / 3,
      "portrait" => 9.0 / 16,
      "square" => 1,
      _ => 0
    };
    var ratio = (double)work.Width / work.Height;
    // Allows 3% off the target either way: 1920x1200 gives 1.6, and 1.6/(16/9) is 0.9, failing
    // "wide".
    if (target > 0 && Math.Min(ratio / target, target / ratio) < .97) return false;

    var (minimumWidth, minimumHeight) = Quality switch
    {
      "hd" => (1920, 1080),
      "4k" => (3840, 2160),
      "8k" => (7680, 4320),
      _ => (0, 0)
    };
    // Long side against width, short against height, so a 2160x3840 portrait passes "4k".
    return Math.Max(work.Width, work.Height) >= minimumWidth
      && Math.Min(work.Width, work.Height) >= minimumHeight;
  }
}
