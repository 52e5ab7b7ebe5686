/*
 * Record carrying a viewport width and height, defaulting to 1920 by 1080.
 */
namespace LansaZa.Api.Models;

public record ViewportDto(int Width = 1920, int Height = 1080);
