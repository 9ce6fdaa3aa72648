/*
 * Hosts one modeless AutoCAD preview window at a time, gated by a feature license check. Show
 * either brings the existing session forward or creates a new one, and registers the quit handler
 * only once so that application exit runs Shutdown. Each session owns a renderer and a window,
 * rechecks the license on input, on activation and every 15 seconds, and disposes itself once the
 * check fails.
 */
using Autodesk.AutoCAD.ApplicationServices.Core; using Plant3DToolkit.Licensing; using SpecEditorPreview; using SpecEditorPreview.Protocol; using System.Windows; using System.Windows.Input; using System.Windows.Threading; using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace Plant3DSpecEditorPreview; public sealed class Plugin:Autodesk.AutoCAD.Runtime.IExtensionApplication
{
 private static PreviewSession? session; private static bool quitRegistered;
 public void Initialize(){}
 public void Terminate()=>Shutdown();
 public static void Show()
 {
  HostedNativeRenderer.EnsureSupportedHost();
  if(!FeatureLicenseGuard.EnsureLicensed(HostedNativeRenderer.WriteMessage))return;
  // The existing window is restored and activated instead of opening a second one.
  var current=session; if(current is not null){if(current.Window.WindowState==WindowState.Minimized)current.Window.WindowState=WindowState.Normal;current.Window.Activate();return;}
  if(!quitRegistered){Application.QuitWillStart+=OnQuit;quitRegistered=true;}
  // The ReferenceEquals check stops a late Closed event from an older session from clearing a
  // newer one.
  var created=new PreviewSession(); session=created; created.Window.Closed += (_,_)=>{created.Dispose();if(ReferenceEquals(session,created))session=null;};
  // If showing fails, the session is cleared before rethrowing so that the next Show can start
  // fresh.
  try{Application.ShowModelessWindow(created.Window);}catch{created.Dispose();session=null;throw;}
 }
 public static void Shutdown()
 {
  if(quitRegistered){Application.QuitWillStart-=OnQuit;quitRegistered=false;}
  // The renderer is disposed on the calling thread, but the window work goes to its dispatcher; if
  // that dispatcher is already shutting down, the window is left alone.
  var current=session;session=null;if(current is null)return;current.Renderer.Dispose();if(current.Window.Dispatcher.CheckAccess())current.Dispose();else if(!current.Window.Dispatcher.HasShutdownStarted)current.Window.Dispatcher.BeginInvoke(current.Dispose);
 }
 private static void OnQuit(object? sender,EventArgs args)=>Shutdown();
 /// <summary>
 /// Failing input is marked handled so it never reaches the window. Exceptions other than
 /// OutOfMemoryException count as unlicensed. Dispose is guarded by the disposed flag, so the
 /// Closed event raised by Window.Close calls it again harmlessly.
 /// </summary>
 private sealed class PreviewSession:IDisposable { private readonly DispatcherTimer licenseTimer; private bool disposed; internal HostedNativeRenderer Renderer{get;} internal NativePreviewWindow Window{get;} internal PreviewSession() { Renderer=new();try{Window = new NativePreviewWindow(null,Renderer.ReloadAsync,initialViewpointZoom:true,placementPreparer:PreviewPartPlacement.PlaceAsync);}catch{Renderer.Dispose();throw;} Window.PreviewMouseDown+=GuardInput;Window.PreviewMouseWheel+=GuardInput;Window.PreviewKeyDown+=GuardInput;Window.PreviewTextInput+=GuardInput;Window.Activated+=OnActivated;licenseTimer=new(DispatcherPriority.Background,Window.Dispatcher){Interval=TimeSpan.FromSeconds(15)};licenseTimer.Tick+=MonitorLicense;licenseTimer.Start(); } private void GuardInput(object sender,InputEventArgs e){if(disposed){e.Handled=true;return;} if(Licensed())return;e.Handled=true;Dispose();} private void OnActivated(object? sender,EventArgs args){if(!disposed&&!Licensed())Dispose();} private void MonitorLicense(object? sender,EventArgs args){if(!disposed&&!Licensed())Dispose();} private static bool Licensed() { try { return FeatureLicenseGuard.EnsureLicensed(HostedNativeRenderer.WriteMessage); } catch(Exception exception) when(exception is not OutOfMemoryException) { HostedNativeRenderer.WriteMessage("Spec Editor Preview license check failed: "+exception.Message); return false; } } public void Dispose(){if(disposed)return;disposed=true;licenseTimer.Stop();licenseTimer.Tick-=MonitorLicense;Renderer.Dispose();Window.PreviewMouseDown-=GuardInput;Window.PreviewMouseWheel-=GuardInput;Window.PreviewKeyDown-=GuardInput;Window.PreviewTextInput-=GuardInput;Window.Activated-=OnActivated;Window.Close();} }
}
