/*
 * Holds one art display command: the artwork ids and action, plus presentation settings with
 * defaults such as a 60-second interval and 100 brightness.
 */
namespace LansaZa.Api.Services;
using LansaZa.Api.Models;
public sealed record ArtRequest(string[] Ids,string Action,int IntervalSeconds=60,bool ShowCaption=false,string Mat="ivory",string Frame="oak",int MatWidth=0,int Brightness=100,int Warmth=0,string Fit="fit",string? BackgroundColor=null,ArtLabelStyle? LabelStyle=null,ArtFocusDto[]? FocusViews=null,string? OperationId=null,bool LeaveGalleryWall=false);
