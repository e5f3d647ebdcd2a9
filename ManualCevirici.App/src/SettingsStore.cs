/*
 * Saves translation settings as settings.json inside a folder. The service key is stored only as
 * base64 of data encrypted for the current Windows user, and the decrypted key is kept in Key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ManualCevirici.Core;

namespace ManualCevirici.App;
public sealed class SavedSettings{public TranslationSettings Translation{get;set;}=new(){Provider="offline"};public string ProtectedAzureKey{get;set;}="";}
public sealed class SettingsStore(string folder){
 public string Root{get;}=folder;public SavedSettings Saved{get;private set;}=new();public string Key{get;private set;}="";
 /// <summary>
 /// Only this method creates Root. A missing file keeps the defaults, and a key that cannot be
 /// decrypted becomes empty.
 /// </summary>
 public async Task LoadAsync(){Directory.CreateDirectory(Root);string path=Path.Combine(Root,"settings.json");if(!File.Exists(path))return;Saved=await JsonFiles.ReadAsync<SavedSettings>(path);if(!string.IsNullOrEmpty(Saved.ProtectedAzureKey))try{Key=Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Saved.ProtectedAzureKey),null,DataProtectionScope.CurrentUser));}catch(CryptographicException){Key="";}}
 /// <summary>
 /// The key is trimmed first, and an empty key is saved as an empty string rather than encrypted.
 /// </summary>
 public async Task SaveAsync(TranslationSettings settings,string key){Key=key.Trim();Saved=new SavedSettings{Translation=settings,ProtectedAzureKey=Key.Length==0?"":Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Key),null,DataProtectionScope.CurrentUser))};await JsonFiles.WriteAtomicAsync(Path.Combine(Root,"settings.json"),Saved);}
}
