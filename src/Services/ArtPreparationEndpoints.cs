/*
 * Runs a preparation workflow for artworks on a paired display. A client posts up to 12 artwork
 * ids with zoom levels, each is resolved through the art catalog, and the result is queued as a
 * batch whose progress the client can poll. The display fetches that queue and posts readiness
 * reports back. The pairing's access revision is read before each await and checked again after
 * it, so batches or reports from an outdated pairing are rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services;
public sealed record ArtPreparationItem(string Id,double Zoom=1.0);
public static class ArtPreparationEndpoints
{
 private sealed record PreparationRequest(ArtPreparationItem[] Items);
 private sealed record PreparationReport(string BatchId,ArtPreparationStatus[] Items);
 /// <summary>
 /// Every failure response has the same shape, `{success:false,error}`, with the given HTTP status.
 /// </summary>
 private static IResult Error(int status,string error)=>Results.Json(new{success=false,error},statusCode:status);
 /// <summary>
 /// Client routes under /api/art authenticate by pairing token and the IP policy for `accessMode`;
 /// routes under /api/display authenticate the display itself.
 /// </summary>
 public static void MapArtPreparation(this WebApplication app,string accessMode)
 {
  app.MapGet("/api/art/preparation",(HttpContext ctx,DisplayRegistry registry)=>{
   ctx.Response.Headers.CacheControl="no-store";
   var token=RemoteAuthorization.GetToken(ctx);
   if(string.IsNullOrEmpty(token)||!registry.TryGetByToken(token,out _,out var display))return Error(401,"Pair with a Display first");
   var denied=RemoteAuthorization.EnforceTokenIp(accessMode,display,RemoteAuthorization.GetClientIpKey(ctx),token);if(denied!=null)return denied;
   return Results.Json(new{success=true,data=display.ArtPreparation.Read(display.State.Get().Pair.AccessRevision)});
  });
  app.MapPost("/api/art/preparation",async(HttpContext ctx,DisplayRegistry registry,ArtCatalogService catalog)=>{
   ctx.Response.Headers.CacheControl="no-store";
   var token=RemoteAuthorization.GetToken(ctx);
   if(string.IsNullOrEmpty(token)||!registry.TryGetByToken(token,out _,out var display))return Error(401,"Pair with a Display first");
   var denied=RemoteAuthorization.EnforceTokenIp(accessMode,display,RemoteAuthorization.GetClientIpKey(ctx),token);if(denied!=null)return denied;
   // The body cap must be set before the body is read, because the server makes the feature
   // read-only once reading starts.
   Limit(ctx);PreparationRequest? request;try{request=await ctx.Request.ReadFromJsonAsync<PreparationRequest>(ctx.RequestAborted);}catch(JsonException){return Error(400,"Invalid preparation request");}
   // Two items with the same Id (for example "a" twice) give a Distinct count of 1 against a
   // length of 2, so the request is rejected.
   var items=request?.Items;if(items==null||items.Length is<1 or>12||items.Any(it=>it==null||string.IsNullOrWhiteSpace(it.Id)||it.Id.Length>200||!double.IsFinite(it.Zoom)||it.Zoom<1||it.Zoom>4)||items.Select(it=>it.Id).Distinct().Count()!=items.Length)return Error(400,"Choose up to 12 different artworks with valid zoom");
   var revision=display.State.Get().Pair.AccessRevision;var works=new List<ArtPreparationWork>();
   // Artworks are fetched one at a time, and one missing artwork rejects the whole batch.
   try{foreach(var item in items){var work=await catalog.GetAsync(item.Id,ctx.RequestAborted);if(work==null)return Error(400,"An artwork is unavailable");works.Add(new(work,item.Zoom));}}
   catch(Exception ex) when(ex is HttpRequestException or JsonException or InvalidDataException or OperationCanceledException){return Error(503,"The art source is unavailable. Retry preparation.");}
   // The catalog fetches are awaited, so the pairing may have changed meanwhile; the batch is
   // queued only under the revision read before fetching.
   if(!display.Pairing.TokenEquals(token)||display.State.Get().Pair.AccessRevision!=revision)return Error(401,"Pairing changed. Retry preparation.");
   var batchId=display.ArtPreparation.Request(revision,works.ToArray());
   return Results.Json(new{success=true,data=new{batchId}});
  });
  app.MapGet("/api/display/art-preparation",(HttpContext ctx,DisplayRegistry registry)=>{
   ctx.Response.Headers.CacheControl="no-store";
   if(!DisplayDiscovery.TryAuthenticateDisplay(ctx,registry,out var display)||!display.Pairing.IsPaired())return Error(401,"Paired Display required");
   var queue=display.ArtPreparation.Queue(display.State.Get().Pair.AccessRevision);return Results.Json(new{success=true,data=new{batchId=queue.BatchId,items=queue.Items}});
  });
  app.MapPost("/api/display/art-preparation",async(HttpContext ctx,DisplayRegistry registry)=>{
   ctx.Response.Headers.CacheControl="no-store";
   if(!DisplayDiscovery.TryAuthenticateDisplay(ctx,registry,out var display)||!display.Pairing.IsPaired())return Error(401,"Paired Display required");
   // The revision is captured before the awaited body read so it can be checked again afterwards.
   var revision=display.State.Get().Pair.AccessRevision;Limit(ctx);PreparationReport? report;try{report=await ctx.Request.ReadFromJsonAsync<PreparationReport>(ctx.RequestAborted);}catch(JsonException){return Error(400,"Invalid readiness report");}
   // An empty Items array passes here; `Report` returning false also yields 409.
   if(report?.Items==null||report.Items.Length>12||report.BatchId==null||report.Items.Any(item=>item==null)||!display.Pairing.IsPaired()||display.State.Get().Pair.AccessRevision!=revision||!display.ArtPreparation.Report(revision,report.BatchId,report.Items))return Error(409,"Preparation changed. Refresh the queue.");
   return Results.Json(new{success=true});
  });
 }
 /// <summary>
 /// Limits request bodies to 16384 bytes when the server exposes a writable size feature.
 /// </summary>
 static void Limit(HttpContext ctx){var feature=ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();if(feature!=null&&!feature.IsReadOnly)feature.MaxRequestBodySize=16384;}
}
