/*
 * Holds the project data: metadata, translation settings, and per-page layout made of text
 * segments, ruling lines and filled rectangles, plus progress and summary records.
 * TranslationSettings.Fingerprint hashes the settings that affect output, and ProjectInfo stores
 * the result as SettingsFingerprint. TextSegment raises change notifications only when
 * NotifyReviewChanged is called.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace ManualCevirici.Core;

public sealed class ProjectInfo{public int FormatVersion{get;set;}=1;public string Name{get;set;}="";public long SourceBytes{get;set;}public string SourceHash{get;set;}="";public DateTime CreatedUtc{get;set;}=DateTime.UtcNow;public int PageCount{get;set;}public string SettingsFingerprint{get;set;}="";public bool IsSample{get;set;}public TranslationSettings Settings{get;set;}=new();}
public sealed class GlossaryEntry{public string Source{get;set;}="";public string Target{get;set;}="";}
public sealed class TranslationSettings{public string Provider{get;set;}="local";public string Region{get;set;}="";public string SourceLanguage{get;set;}="";public bool UseOcr{get;set;}public bool ForceOcr{get;set;}public int TextFlowVersion{get;set;}public int TechnicalLanguageVersion{get;set;}public List<GlossaryEntry> Glossary{get;set;}=[];
 /// <summary>
 /// The Azure branch leaves out the provider name and the local model and uses workflow version 1.
 /// Glossary entries are serialized in list order, so reordering them changes the hash.
 /// </summary>
 public string Fingerprint(){string data=Provider=="azure"?JsonSerializer.Serialize(new{SourceLanguage,UseOcr,ForceOcr,Glossary,IntendedOutput="tr",WorkflowVersion=1})
  :JsonSerializer.Serialize(new{Provider,SourceLanguage,UseOcr,ForceOcr,Glossary,IntendedOutput="tr",WorkflowVersion=2,LocalModel="opus-big-en-tr-20220225-ct2-4.8.2-int8-v1"});
  // A TextFlowVersion of 0 or 1 appends nothing, so both give the same hash. Version 2 appends
  // "|text-flow=2".
  if(TextFlowVersion>=2)data+="|text-flow="+TextFlowVersion;if(TechnicalLanguageVersion>0)data+="|manual-language="+TechnicalLanguageVersion;
 // The result is SHA-256 as 64 uppercase hex characters.
 return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data)));}}
public sealed class TextSegment:INotifyPropertyChanged{
 public event PropertyChangedEventHandler? PropertyChanged;
 /// <summary>
 /// Property setters raise nothing. After changing Translation, KeepOriginal, Warnings or
 /// LayoutWarning, callers must call this so bound views refresh the derived State and WarningText.
 /// </summary>
 public void NotifyReviewChanged(){foreach(var name in new[]{nameof(Translation),nameof(KeepOriginal),nameof(State),nameof(WarningText)})PropertyChanged?.Invoke(this,new(name));}
 public int Id{get;set;}public string Source{get;set;}="";public string? Translation{get;set;}public double X{get;set;}public double Y{get;set;}public double Width{get;set;}public double Height{get;set;}public double FontSize{get;set;}=10;public List<string> Warnings{get;set;}=[];public string? LayoutWarning{get;set;}public bool KeepOriginal{get;set;}public bool ManuallyEdited{get;set;}public int TranslationRevision{get;set;}public bool PreserveLinePositions{get;set;}public List<SourceLine> SourceLines{get;set;}=[];
 /// <summary>
 /// KeepOriginal takes priority, then a missing translation, then any general or layout warning.
 /// </summary>
 public string State=>KeepOriginal?"Orijinal korundu":Translation is null?"Bekliyor":Warnings.Count>0||LayoutWarning!=null?"Kontrol gerekiyor":"Çevrildi";
 /// <summary>
 /// The layout warning, if present, is listed after the other warnings.
 /// </summary>
 public string WarningText=>string.Join(" · ",Warnings.Concat(LayoutWarning==null?[]:[LayoutWarning]));}

public sealed class SourceLine{public string Text{get;set;}="";public double X{get;set;}public double Y{get;set;}public double Width{get;set;}public double Height{get;set;}}

/// <summary>
/// A line counts as horizontal or vertical when its endpoints differ by less than 0.25 on the other
/// axis. A very short segment can be both.
/// </summary>
public sealed record PageRule(double X1,double Y1,double X2,double Y2,double Thickness){public bool Horizontal=>Math.Abs(Y2-Y1)<0.25;public bool Vertical=>Math.Abs(X2-X1)<0.25;}
public sealed record PageFill(double X,double Y,double Width,double Height,byte R,byte G,byte B);
/// <summary>
/// A page with no segments is complete only after OriginalOnlyConfirmed is set. ReviewCount skips
/// segments kept in the original.
/// </summary>
public sealed class PageData{public int Number{get;set;}public double Width{get;set;}public double Height{get;set;}public bool UsedOcr{get;set;}public bool OriginalOnlyConfirmed{get;set;}public bool NeedsOcr{get;set;}public string? ReviewNote{get;set;}public List<TextSegment> Segments{get;set;}=[];public List<PageRule> Rules{get;set;}=[];public List<PageFill> Fills{get;set;}=[];public bool Complete=>Segments.Count==0?OriginalOnlyConfirmed:Segments.All(s=>s.Translation!=null||s.KeepOriginal);public int ReviewCount=>Segments.Count(s=>!s.KeepOriginal&&(s.Warnings.Count>0||s.LayoutWarning!=null));}
public record JobProgress(int Page,int Completed,int Total,string Message);
public sealed record PdfSummary(int Pages,long Bytes);
