/*
 * Defines artwork records shared by the art services, plus a lock-guarded session for one batch of
 * works being prepared. Request starts a batch under a revision number; Queue hands it out, Report
 * stores per-item statuses and Read returns them. Queue, Report and Read each first call
 * Reconcile, which drops the batch once the revision changes or ten minutes pass without activity.
 */
using System.Security.Cryptography;
using System.Net.Http.Json;
using Microsoft.AspNetCore.StaticFiles;
using System.Text.Json;

namespace LansaZa.Api.Services;
using LansaZa.Api.Services.ArtProviders;

public sealed record ArtWork(string Id, string Title, string Artist, string Date, string Region,
  string Source, string SourceUrl, string License, string LicenseUrl, string ImageUrl,
  string ThumbnailUrl, int Width, int Height, string RightsCheckedAt, ArtRights? Rights,
  string? Category = null, string[]? BrowseTags = null)
{
  public string Provider => Rights?.Provider ?? "";
  public string ProviderItemId => Rights?.ProviderItemId ?? Id;
}

public sealed record ArtPage(IReadOnlyList<ArtWork> Items, bool HasMore, int? Total = null, string? Notice = null);

public sealed record ArtPreparationWork(ArtWork Work, double Zoom);

public sealed record ArtPreparationStatus(string Id, string Status, double Zoom = 1);

public sealed record ArtPreparationSnapshot(string? BatchId, bool Online,
  IReadOnlyList<ArtPreparationStatus> Items);

public sealed class ArtPreparationSession(TimeProvider? clock = null)
{
  private readonly object gate = new();
  private readonly TimeProvider time = clock ?? TimeProvider.System;
  private long revision = -1;
  private string? batch;
  private DateTimeOffset requested;
  private DateTimeOffset reported;
  private ArtPreparationWork[] works = [];
  private ArtPreparationStatus[] statuses = [];

  private void Reconcile(long current)
  {
    var latest = reported > requested ? reported : requested;
    // Keeps the batch while the revision matches and the newer of request and last report is under
    // ten minutes old, so steady reports keep it alive.
    if (revision == current && time.GetUtcNow() - latest < TimeSpan.FromMinutes(10)) return;
    revision = current;
    batch = null;
    works = [];
    statuses = [];
    reported = default;
  }

  public string Request(long current, ArtPreparationWork[] selection)
  {
    lock (gate)
    {
      revision = current;
      requested = time.GetUtcNow();
      reported = default;
      batch = Guid.NewGuid().ToString("N");
      works = selection;
      // Every selected work starts as "not-ready" with its zoom, so Read has one entry per work
      // before any report.
      statuses = selection.Select(item =>
        new ArtPreparationStatus(item.Work.Id, "not-ready", item.Zoom)).ToArray();
      return batch;
    }
  }

  public (string? BatchId, ArtPreparationWork[] Items) Queue(long current)
  {
    lock (gate)
    {
      Reconcile(current);
      return (batch, works.ToArray());
    }
  }

  public bool Report(long current, string? batchId, ArtPreparationStatus[] items)
  {
    lock (gate)
    {
      Reconcile(current);
      // Rejects, without changing state, any report not naming the current batch and listing each
      // queued work exactly once with its id, zoom and one of the five known statuses.
      if (batch == null || batch != batchId || items.Length != works.Length ||
        items.Select(item => item.Id).Distinct().Count() != items.Length ||
        items.Any(item => !works.Any(work => work.Work.Id == item.Id && work.Zoom == item.Zoom) ||
        item.Status is not ("not-ready" or "loading" or "preview" or "ready" or "error")))
        return false;
      statuses = items.ToArray();
      reported = time.GetUtcNow();
      return true;
    }
  }

  public ArtPreparationSnapshot Read(long current)
  {
    lock (gate)
    {
      Reconcile(current);
      // Statuses count only if a report arrived within 12 seconds; otherwise each item reads
      // "not-ready" while the stored statuses stay.
      var online = reported != default && time.GetUtcNow() - reported < TimeSpan.FromSeconds(12);
      return new(batch, online, statuses.Select(item => online ? item : item with { Status = "not-ready" }).ToArray());
    }
  }
}
