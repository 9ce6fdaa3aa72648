/*
 * A WPF control hosted in AutoCAD that edits a world-aligned clip box and manages saved views of
 * it. Refresh pulls state from ClipperService, ClipperPaletteManager and a per-drawing preset
 * store into the fields and the saved-view list. Button handlers send their work to
 * Commands.Dispatch through Run. Most use CaptureAndRun, which reads and checks UI values first,
 * then hands over a closure that changes the document. Typed dimensions are committed by a 250 ms
 * timer, and a version counter discards commits that have gone stale. The constructor attaches
 * static event handlers, and only Shutdown detaches them.
 */
using System.Globalization; using System.IO; using System.Linq; using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.ApplicationServices.Core; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using Autodesk.ProcessPower.PlantInstance; using System.Windows.Threading;
namespace Plant3DClipper.UI { using System; using System.Windows; public partial class ClipperPalette : System.Windows.Controls.UserControl {
/// <summary>
/// _compact selects the reduced quick-views layout. _refreshing blocks control event handlers while
/// Refresh writes to the controls. _filteringPresets blocks PresetSelected while the list source is
/// replaced. A selection is the Id together with the Shared flag, because every lookup compares
/// both.
/// </summary>
private readonly bool _compact; private Plant3DClipper.Storage.ClipPresetStore _store; private bool _refreshing,_filteringPresets; private string _selectedPresetId; private bool _selectedPresetShared;
/// <summary>
/// Queued dispatcher callbacks check _closed. _themeIsDark starts null, so the first theme check
/// always applies. _drawingName is kept beside _document so that a renamed drawing counts as a
/// change. _editsPending means the fields hold typed values not yet committed.
/// _dimensionCommitVersion lets a queued commit detect newer typing. DimensionFields builds a new
/// array on each access, in the order MinX, MinY, width, depth, bottom, top.
/// </summary>
private bool _closed; private ResourceDictionary _lightTheme; private bool? _themeIsDark; private Document _document; private string _drawingName,_activePresetId,_activePresetKey; private bool _activePresetModified,_editsPending; private int _dimensionCommitVersion; private System.Windows.Controls.TextBox[] DimensionFields { get { return new[] { MinX, MinY, WidthValue, DepthValue, Bottom, Top }; } }
public ClipperPalette() : this(false) { }
/// <summary>
/// Presets loaded by the last Refresh; the list stays empty when no store could be created.
/// </summary>
private System.Collections.Generic.IReadOnlyList<Plant3DClipper.Storage.ClipPreset> _presets = System.Array.Empty<Plant3DClipper.Storage.ClipPreset>();
/// <summary>
/// Delay after focus leaves a dimension field, so that moving between fields does not commit each
/// one.
/// </summary>
private readonly System.Windows.Threading.DispatcherTimer _commitTimer= new System.Windows.Threading.DispatcherTimer{Interval= TimeSpan.FromMilliseconds(250)};
/// <summary>
/// The compact layout hides the editing and management controls and shows the quick instructions.
/// The static SystemVariableChanged subscription holds this control until Shutdown removes it.
/// </summary>
public ClipperPalette(bool compact) { _compact=compact;InitializeComponent(); if(compact){TitleLabel.Text="Quick views";TitleLabel.FontSize=14;DrawingLabel.Visibility=BrandLabel.Visibility=MainEditingControls.Visibility=SavedManagement.Visibility=SavedHeading.Visibility=SearchLabel.Visibility=ActivateButton.Visibility=System.Windows.Visibility.Collapsed;QuickInstructions.Visibility=QuickFooter.Visibility=System.Windows.Visibility.Visible;Presets.Height=125;} ApplyAutoCadTheme(); Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged+= AutoCadSystemVariableChanged;
// All six dimension fields share the same change, focus and key handlers. Service and manager
// events lead back into Refresh or into discarding a pending commit.
foreach(var f in DimensionFields){f.TextChanged+=DimensionChanged;f.LostKeyboardFocus+=DimensionFocusLost;f.PreviewKeyDown+=DimensionKeyDown;} _commitTimer.Tick+= CommitTick; Plant3DClipper.Core.ClipperService.Changed+=ServiceChanged; Plant3DClipper.Core.ClipperService.FaceEdited+=FaceEdited; ClipperPaletteManager.DrawingInteractionStarting+=StopPendingCommit; ClipperPaletteManager.PresetsChanged+=ServiceChanged;
// The initial Refresh fills the controls from whatever drawing is active at construction.
ClipperPaletteManager.SavedColorChanged+=SavedColorChanged;Refresh(); }
/// <summary>
/// COLORTHEME 1 is the light theme. Any other value, or a failure to read it, is treated as dark.
/// The light dictionary is created once and then added or removed. The early return when the theme
/// is unchanged stops it being merged twice.
/// </summary>
private void AutoCadSystemVariableChanged(object sender, SystemVariableChangedEventArgs e) { if(_closed||!string.Equals(e.Name,"COLORTHEME",StringComparison.OrdinalIgnoreCase))return; Dispatcher.BeginInvoke(new Action(()=>{if(!_closed)ApplyAutoCadTheme();}));} private void ApplyAutoCadTheme(){ bool dark=true; try{var value=Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME"); dark=Convert.ToInt32(value,System.Globalization.CultureInfo.InvariantCulture)!=1;}catch{} if(_themeIsDark==dark)return; if(dark){if(_lightTheme!=null)Resources.MergedDictionaries.Remove(_lightTheme);}else {_lightTheme??=new ResourceDictionary{Source=new Uri("/GarmeVia;component/UI/ClipperPaletteLightTheme.xaml",UriKind.Relative)};Resources.MergedDictionaries.Add(_lightTheme);} _themeIsDark=dark;}
/// <summary>
/// ServiceChanged posts Refresh(true) so that typed but uncommitted values survive service
/// notifications. StopPendingCommit also bumps the version, so a commit already queued finds a
/// mismatch and does nothing. unchecked lets the counter wrap instead of throwing, since only
/// equality is compared.
/// </summary>
private void ServiceChanged() { if(_closed)return; Dispatcher.BeginInvoke(new Action(()=>{if(!_closed)Refresh(true);}));} private void StopPendingCommit() { _commitTimer.Stop(); unchecked { _dimensionCommitVersion++; } }
/// <summary>
/// A face edit in the drawing replaces the box, so pending typed values are dropped and the fields
/// reloaded. The update runs directly on the UI thread and is posted otherwise.
/// </summary>
private void FaceEdited() { void Update() { if(_closed)return; StopPendingCommit(); _editsPending=false; Refresh(preserveEdits:false); } if(Dispatcher.CheckAccess())Update(); else Dispatcher.BeginInvoke((Action)Update); }
/// <summary>
/// The _refreshing guard makes nested calls return at once, and finally clears it even on the early
/// return. With no active document, only the label changes and the rest keeps its old values.
/// drawingChanged is true for a different document, or for the same document under a new name.
/// </summary>
public void Refresh(bool preserveEdits=false) { if(_refreshing)return; _refreshing=true; try{ var doc=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; if(doc==null){DrawingLabel.Text="No model drawing active";return;} bool drawingChanged=!Commands.SameDocument(_document,doc)||!string.Equals(_drawingName,doc?.Name,StringComparison.OrdinalIgnoreCase);
// Switching drawings clears the selection, the active tracking and pending edits. It also stops
// any queued commit so the old drawing's values are not applied here.
if(drawingChanged){_selectedPresetId=null;_activePresetId=null;_activePresetModified=false;_editsPending=false;StopPendingCommit();_document=doc;ViewName.Text="";} _document=doc;
// The comparison uses the manager's active key; no active preset before and after counts as
// unchanged.
bool activeChanged=_activePresetKey!=ClipperPaletteManager.ActivePreset?.Key; _activePresetId=ClipperPaletteManager.ActivePresetId; _activePresetKey=ClipperPaletteManager.ActivePreset?.Key;
if(activeChanged){_activePresetModified=false;_editsPending=false;StopPendingCommit();}
// Typed values are kept only when the caller asks, the drawing and active view are unchanged, and
// there are pending edits or a field has focus. For example, a service notification while typing
// in Width keeps the text, but a plain Refresh() reloads it.
bool preservingEdits=preserveEdits&&!drawingChanged&&!activeChanged&&(_editsPending||DimensionFields.Any(f=>f.IsKeyboardFocusWithin));
if(!preservingEdits)_editsPending=false;
_drawingName=doc?.Name;
// Width and depth are shown as max minus min: MinX 10 and MaxX 35 display width 25, and ReadBox
// reverses this. The color item whose Tag equals the box color index is selected. With no match,
// the previous selection stays.
DrawingLabel.Text=doc==null?"No model drawing open":Path.GetFileName(doc.Name); UnitsLabel.Text=doc==null?"":"Drawing units: "+doc.Database.Insunits+" · WCS aligned box"; var box=Plant3DClipper.Core.ClipperService.CurrentBox; if(box!=null && !preservingEdits){MinX.Text=Format(box.MinX);MinY.Text=Format(box.MinY);WidthValue.Text=Format(box.MaxX-box.MinX);DepthValue.Text=Format(box.MaxY-box.MinY);Bottom.Text=Format(box.MinZ);Top.Text=Format(box.MaxZ);Exact.IsChecked=box.ExactClipping;Transparency.Value=box.Transparency; foreach(System.Windows.Controls.ComboBoxItem i in ColorChoice.Items) if(Convert.ToInt32(i.Tag,System.Globalization.CultureInfo.InvariantCulture)==box.ColorIndex){ColorChoice.SelectedItem=i;break;}}
else if(box==null && !preservingEdits){MinX.Text=MinY.Text=WidthValue.Text=DepthValue.Text=Bottom.Text=Top.Text="";Exact.IsChecked=new Plant3DClipper.Models.ClipBox().ExactClipping;Transparency.Value=new Plant3DClipper.Models.ClipBox().Transparency;} ShowBox.IsChecked=Plant3DClipper.Core.ClipperService.ShowBox;ActiveLabel.Text=Plant3DClipper.Core.ClipperService.IsActive?"Isolation active":box==null?"Create a box to get started":"Model restored · box ready";Status.Text=Plant3DClipper.Core.ClipperService.Status; _store=null;_presets=Array.Empty<Plant3DClipper.Storage.ClipPreset>();
// A failure to read the current project is treated as having no project.
try{ if(doc!=null){ string projectPath=null; try{projectPath=PlantApplication.CurrentProject?.ProjectFolderPath;}catch{}
// The project folder only counts when the drawing itself lies inside it.
if(!string.IsNullOrWhiteSpace(projectPath)&&(!Path.IsPathRooted(doc.Name)||!Path.GetFullPath(doc.Name).StartsWith(Path.GetFullPath(projectPath).TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase)))projectPath=null;
// If Create throws, _store stays null and Store() later refuses to save. If Load throws, the store
// remains set with an empty list. Either way the message shows in StorageLabel.
_store=Plant3DClipper.Storage.ClipPresetContext.Create(doc,projectPath); _presets=_store.Load(); StorageLabel.Text="Personal views: "+_store.FilePath+"\nShared: "+(_store.SharedFilePath??Plant3DClipper.Storage.ClipPresetContext.SharedStatus)+(string.IsNullOrWhiteSpace(_store.SharedLoadError)?"":"\n"+_store.SharedLoadError);
}else StorageLabel.Text="Open and save a drawing to store views."; }catch(Exception ex){StorageLabel.Text=ex.Message;}
((System.Windows.Controls.ComboBoxItem)Scope.Items[1]).IsEnabled=_store?.SupportsProjectScope==true; ((System.Windows.Controls.ComboBoxItem)Scope.Items[2]).IsEnabled=_store?.SupportsShared==true;
((System.Windows.Controls.ComboBoxItem)SaveDestination.Items[1]).IsEnabled=_store?.SupportsProjectScope==true; ((System.Windows.Controls.ComboBoxItem)SaveDestination.Items[2]).IsEnabled=_store?.SupportsShared==true;
((System.Windows.Controls.ComboBoxItem)Scope.Items[2]).ToolTip=((System.Windows.Controls.ComboBoxItem)SaveDestination.Items[2]).ToolTip=Plant3DClipper.Storage.ClipPresetContext.SharedStatus;
// Index 0 is this drawing, 1 the personal project views and 2 shared. A selected scope that the
// store no longer supports falls back to 0. && binds tighter than ||, so each index is tested with
// its own condition.
if(Scope.SelectedIndex==1&&_store?.SupportsProjectScope!=true||Scope.SelectedIndex==2&&_store?.SupportsShared!=true)Scope.SelectedIndex=0; if(SaveDestination.SelectedIndex==1&&_store?.SupportsProjectScope!=true||SaveDestination.SelectedIndex==2&&_store?.SupportsShared!=true)SaveDestination.SelectedIndex=0;
// The compact palette ignores pending edits because it has no dimension fields. FilterPresets runs
// last so the list reflects the newly loaded presets.
_activePresetModified=ClipperPaletteManager.ActiveModified(box)||(!_compact&&_editsPending);FilterPresets(); } finally { _refreshing=false; } }
/// <summary>
/// Dispatched actions may call this off the UI thread, so it re-posts itself before touching the
/// label.
/// </summary>
public void Report(string message) { if(!Dispatcher.CheckAccess()){Dispatcher.BeginInvoke(new Action(()=>Report(message)));return;} Status.Text=message; }
/// <summary>
/// The null checks cover selection or text events that fire while InitializeComponent is still
/// creating named controls. Scope 2 lists only shared views. Scopes 0 and 1 list non-shared views
/// whose ProjectScope matches. An empty search matches every name, since IndexOf of an empty string
/// is 0.
/// </summary>
private void FilterPresets() { if(Presets==null||Search==null||Scope==null)return; var filtered=_presets.Where(p=>(Scope.SelectedIndex==2?p.Shared:(!p.Shared&&p.ProjectScope==(Scope.SelectedIndex==1)))&&p.Name.IndexOf(Search.Text.Trim(),StringComparison.OrdinalIgnoreCase)>=0).OrderBy(p=>p.Name).ToList();
// The stored selection is found again by Id and Shared. If it is filtered out, the stored id is
// cleared, so Selected() cannot fall back to a hidden view.
_filteringPresets=true; try{Presets.ItemsSource=filtered;var selected=filtered.FirstOrDefault(p=>p.Id==_selectedPresetId&&p.Shared==_selectedPresetShared);Presets.SelectedItem=selected;if(selected==null)_selectedPresetId=null;RestoreCamera.IsEnabled=selected?.Camera!=null;ViewColorControls.IsEnabled=selected!=null;}finally{_filteringPresets=false;} var active=ClipperPaletteManager.ActivePreset;
SelectedLabel.Text=active==null?(_compact?"Choose a saved view above.":"Double-click a view to activate it."):"Active: "+active.Preset.Name+(_activePresetModified?" · modified":"");
// Saving changes needs both an active view and a live box to write into it.
SaveActiveButton.IsEnabled=active!=null&&Plant3DClipper.Core.ClipperService.CurrentBox!=null;
ActiveSaveLabel.Text=active==null?"Activate a view before saving changes.":"Save to “"+active.Preset.Name+"” · "+(active.Preset.Shared?"Shared project":active.Preset.ProjectScope?"My project views":"This drawing");
ActiveSaveLabel.ToolTip=active?.SourcePath;}
/// <summary>
/// The current box is cloned so that properties not shown here are kept. Max values are rebuilt
/// from min plus size: MinX 10 and width 25 give MaxX 35. Width and depth are rejected at zero or
/// below before Validate runs. The thrown message reaches the status line through CaptureAndRun.
/// </summary>
private Plant3DClipper.Models.ClipBox ReadBox() { var b=Plant3DClipper.Core.ClipperService.CurrentBox?.Clone()??throw new InvalidOperationException("Create a box first.");b.MinX=Number(MinX.Text);b.MinY=Number(MinY.Text);double w=Number(WidthValue.Text),d=Number(DepthValue.Text);b.MaxX=b.MinX+w;b.MaxY=b.MinY+d;b.MinZ=Number(Bottom.Text);b.MaxZ=Number(Top.Text);b.ExactClipping=Exact.IsChecked==true;b.ColorIndex=Convert.ToInt32(((System.Windows.Controls.ComboBoxItem)ColorChoice.SelectedItem).Tag,System.Globalization.CultureInfo.InvariantCulture);b.Transparency=(int)Transparency.Value;if(w<=0||d<=0||!b.Validate())throw new InvalidOperationException("Width and depth must be positive, with top elevation above bottom. All values must be finite.");return b; }
/// <summary>
/// Parsing and formatting both use the current culture through ClipDimensionText, so displayed
/// values read back the same way.
/// </summary>
private static double Number(string value)=>Plant3DClipper.Models.ClipDimensionText.Parse(value,CultureInfo.CurrentCulture); private static string Format(double value)=>Plant3DClipper.Models.ClipDimensionText.Format(value,CultureInfo.CurrentCulture);
/// <summary>
/// The document and name are captured now. If the active drawing differs from the one shown, the
/// palette refreshes and asks for a repeat instead of acting on the wrong drawing. The dispatched
/// work checks again against _document, since a Refresh can switch it in between.
/// </summary>
private void Run(Action action,bool license=true) { var doc=_document;var name=_drawingName;if(!Commands.SameDocument(doc,Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument)||!string.Equals(name,doc?.Name,StringComparison.OrdinalIgnoreCase)){Refresh();Report("The drawing changed. Repeat the action in the current drawing.");return;} Commands.Dispatch(()=>{if(!Commands.SameDocument(doc,_document)||!string.Equals(name,doc?.Name,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("The drawing changed. Repeat the action in the current drawing.");action();},license);}
/// <summary>
/// Errors thrown while capturing values, such as validation or a missing selection, become a status
/// message instead of propagating.
/// </summary>
private void CaptureAndRun(Func<Action> capture,bool license=true) { try{Run(capture(),license);}catch(Exception ex){Report(ex.Message);} }
/// <summary>
/// When selection creates a new box, the active saved view is cleared because the box no longer
/// matches it.
/// </summary>
private void FromSelectionClick(object sender, System.Windows.RoutedEventArgs e) { ClipperPaletteManager.BeginActivation(); Run(()=>ClipperPaletteManager.DrawingInteraction(()=>{if(Plant3DClipper.Core.ClipperService.FromSelection()){_activePresetId=null;ClipperPaletteManager.SetActivePreset(null);}}),true); }
/// <summary>
/// The timer is stopped first so that a pending dimension commit cannot overwrite the drawn box.
/// </summary>
private void DrawBoxClick(object sender, System.Windows.RoutedEventArgs e) { _commitTimer.Stop(); ClipperPaletteManager.BeginActivation(); Run(()=>ClipperPaletteManager.DrawingInteraction(()=>{if(Plant3DClipper.Core.ClipperService.DrawBox()){_activePresetId=null;_editsPending=false;ClipperPaletteManager.SetActivePreset(null);}}),true); }
private void QuickViewsClick(object sender, System.Windows.RoutedEventArgs e) { ClipperPaletteManager.ToggleQuickViews();}
private void FullClipperClick(object sender, System.Windows.RoutedEventArgs e) { Commands.Show(); }
/// <summary>
/// The active view is marked modified before the interactive edit starts.
/// </summary>
private void EditClick(object sender, System.Windows.RoutedEventArgs e) { Run(()=>{ _activePresetModified=true;ClipperPaletteManager.DrawingInteraction(Plant3DClipper.Core.ClipperService.EditBox);},true); }
private void ZoomClick(object sender, System.Windows.RoutedEventArgs e) { Run(Plant3DClipper.Core.ClipperService.Zoom,true); }
/// <summary>
/// BeginActivation takes a new activation token. ActivateClick drops its queued work when
/// IsLatestActivation no longer matches its own token.
/// </summary>
private void RestoreClick(object sender, System.Windows.RoutedEventArgs e) { ClipperPaletteManager.BeginActivation(); Run(Plant3DClipper.Core.ClipperService.Restore,false); }
/// <summary>
/// The box is read and checked before dispatch. The flags change only when Apply reports success.
/// </summary>
private void ApplyClick(object sender, System.Windows.RoutedEventArgs e) { CaptureAndRun(()=>{var b=ReadBox();return()=>{if(Plant3DClipper.Core.ClipperService.Apply(b)){_editsPending=false;_activePresetModified=true;}};},true); }
/// <summary>
/// Clicks during Refresh are ignored, and the checkbox value is read before dispatch.
/// </summary>
private void ShowBoxClick(object sender, System.Windows.RoutedEventArgs e) { if(!_refreshing){var show=ShowBox.IsChecked==true;Run(()=>Plant3DClipper.Core.ClipperService.SetShowBox(show),true);} }
/// <summary>
/// The clearance grows all six faces: a box from 0 to 10 with clearance 2 becomes -2 to 12, so each
/// size grows by 4. The box is applied if isolation is active and only set otherwise. The clearance
/// resets to 0 so it is not added twice.
/// </summary>
private void PaddingClick(object sender, System.Windows.RoutedEventArgs e) { CaptureAndRun(()=>{var b=ReadBox();var pad=Number(ClearanceValue.Text);if(pad<0)throw new InvalidOperationException("Clearance must be zero or positive.");b.MinX-=pad;b.MinY-=pad;b.MinZ-=pad;b.MaxX+=pad;b.MaxY+=pad;b.MaxZ+=pad;if(!b.Validate())throw new InvalidOperationException("Clearance produced an invalid box.");return()=>{_editsPending=false;_activePresetModified=true;if(Plant3DClipper.Core.ClipperService.IsActive)Plant3DClipper.Core.ClipperService.Apply(b);else Plant3DClipper.Core.ClipperService.SetBox(b);ClearanceValue.Text="0";};},true); }
/// <summary>
/// Search and scope changes during Refresh are skipped because Refresh filters itself. A user
/// selection stores Id and Shared and copies the name into ViewName for renaming.
/// </summary>
private void SearchChanged(object sender,System.Windows.Controls.TextChangedEventArgs e){if(!_refreshing)FilterPresets();} private void ScopeChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e){if(!_refreshing)FilterPresets();} private void PresetSelected(object sender,System.Windows.Controls.SelectionChangedEventArgs e){if(_filteringPresets||_refreshing)return;_selectedPresetId=(Presets.SelectedItem as Plant3DClipper.Storage.ClipPreset)?.Id;_selectedPresetShared=(Presets.SelectedItem as Plant3DClipper.Storage.ClipPreset)?.Shared==true;ViewColorControls.IsEnabled=_selectedPresetId!=null;var p=Presets.SelectedItem as Plant3DClipper.Storage.ClipPreset;if(p!=null){RestoreCamera.IsEnabled=p.Camera!=null;if(!_refreshing)ViewName.Text=p.Name;}else if(RestoreCamera!=null)RestoreCamera.IsEnabled=false;}
private void PresetDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) { if(!_compact&&Presets.SelectedItem is Plant3DClipper.Storage.ClipPreset)ActivateClick(sender,e); }
/// <summary>
/// Single-click activation applies only in the compact palette. ContainerFromElement confirms that
/// the click landed on a list item, not on empty space or the scrollbar.
/// </summary>
private void PresetMouseClick(object sender,System.Windows.Input.MouseButtonEventArgs e){ if(!_compact)return; var original=e.OriginalSource as System.Windows.DependencyObject;if(original!=null&&System.Windows.Controls.ItemsControl.ContainerFromElement(Presets,original) is System.Windows.Controls.ListBoxItem&&Presets.SelectedItem is Plant3DClipper.Storage.ClipPreset)ActivateClick(sender,e);}
private void PresetKeyDown(object sender,System.Windows.Input.KeyEventArgs e){ if(_compact&&e.Key==System.Windows.Input.Key.Enter&&Presets.SelectedItem is Plant3DClipper.Storage.ClipPreset){e.Handled=true;ActivateClick(sender,e);} }
/// <summary>
/// The list selection is used first, then the stored one. A copy with cloned box and camera is
/// returned, so changes never touch the loaded list objects.
/// </summary>
private Plant3DClipper.Storage.ClipPreset Selected() { var x=(Presets.SelectedItem as Plant3DClipper.Storage.ClipPreset)??_presets.FirstOrDefault(p=>p.Id==_selectedPresetId&&p.Shared==_selectedPresetShared)??throw new InvalidOperationException("Select a saved view first.");return new Plant3DClipper.Storage.ClipPreset{Id=x.Id,Name=x.Name,ProjectScope=x.ProjectScope,DrawingIdentity=x.DrawingIdentity,Units=x.Units,Box=x.Box.Clone(),Camera=x.Camera?.Clone(),Shared=x.Shared}; }
private Plant3DClipper.Storage.ClipPresetStore Store()=>_store??throw new InvalidOperationException("Save the drawing to a writable location before storing views.");
/// <summary>
/// The selection, store, camera choice and activation token are captured first. The action reloads
/// the view from the store so that a deleted view is detected. Units must equal the drawing's
/// INSUNITS exactly, and the Model tab check runs before anything is applied.
/// </summary>
private void ActivateClick(object sender, System.Windows.RoutedEventArgs e) { CaptureAndRun(()=>{var selected=Selected();var id=selected.Id;var shared=selected.Shared;var store=Store();bool restore=RestoreCamera.IsChecked==true;int version=ClipperPaletteManager.BeginActivation();return()=>{if(!ClipperPaletteManager.IsLatestActivation(version))return;var preset=(store.Load().FirstOrDefault(p=>p.Id==id&&p.Shared==shared))??throw new InvalidOperationException("That saved view was deleted. Select another view.");if(_document==null||preset.Units!=(int)_document.Database.Insunits)throw new InvalidOperationException("This view uses different drawing units. Open a drawing with matching units; automatic conversion is not applied.");EnsureModelView();
// The camera is restored only after Apply succeeds, and only when requested and saved.
if(!Plant3DClipper.Core.ClipperService.Apply(preset.Box.Clone()))return;if(restore&&preset.Camera!=null)RestoreView(preset.Camera);
ClipperPaletteManager.SetActivePreset(preset,store);_selectedPresetId=preset.Id;_selectedPresetShared=preset.Shared;
// The active key is recorded here so the next Refresh does not see an active change and drop
// state. Other palettes are then notified.
_activePresetId=preset.Id;_activePresetKey=ClipperPaletteManager.ActivePreset?.Key;_activePresetModified=false;Refresh();ClipperPaletteManager.NotifyPresetsChanged();};},true); }
/// <summary>
/// The color index comes from the clicked button's Tag.
/// </summary>
private void SavedColorClick(object sender, System.Windows.RoutedEventArgs e) { CaptureAndRun(()=>{var p=Selected();var id=p.Id;var shared=p.Shared;int color=Convert.ToInt32(((System.Windows.Controls.Button)sender).Tag,System.Globalization.CultureInfo.InvariantCulture);var store=Store();
// If the recolored view is the active one and isolation is on, the live box takes the new color
// and is reapplied.
return()=>{var updated=store.UpdateColor(id,color,shared);if(ClipperPaletteManager.MatchesActive(updated,store)&&Plant3DClipper.Core.ClipperService.IsActive){var live=Plant3DClipper.Core.ClipperService.CurrentBox;if(live!=null){live.ColorIndex=color;Plant3DClipper.Core.ClipperService.Apply(live);}}
if(ClipperPaletteManager.MatchesActive(updated,store))ClipperPaletteManager.SetActivePreset(updated,store);
_selectedPresetId=updated.Id;_selectedPresetShared=updated.Shared;
ClipperPaletteManager.NotifySavedColor(updated,store);
// Refresh(true) keeps any typed dimension values.
Refresh(true);ClipperPaletteManager.NotifyPresetsChanged();Report("Saved color for “"+updated.Name+"”.");}; },true); }

// A saved color changed for the active view updates the color choice here as well.
private void SavedColorChanged(Plant3DClipper.Storage.ClipPreset preset,Plant3DClipper.Storage.ClipPresetStore store){if(_closed)return;Dispatcher.BeginInvoke(new Action(()=>{if(_closed||!ClipperPaletteManager.MatchesActive(preset,store))return;foreach(System.Windows.Controls.ComboBoxItem item in ColorChoice.Items)if(Convert.ToInt32(item.Tag,System.Globalization.CultureInfo.InvariantCulture)==preset.Box.ColorIndex){ColorChoice.SelectedItem=item;return;}}));}
private void SaveClick(object sender, System.Windows.RoutedEventArgs e) { QueueSaveNew(false); }
private void DuplicateClick(object sender, System.Windows.RoutedEventArgs e) { QueueSaveNew(true); }
/// <summary>
/// A duplicate copies the selected view's box, units and camera. An unchanged name gets " copy"
/// appended, so "Pipe rack" becomes "Pipe rack copy".
/// </summary>
private void QueueSaveNew(bool duplicate) { CaptureAndRun(()=>{var store=Store();var source=duplicate?Selected():null;string name=ViewName.Text.Trim();if(source!=null&&name==source.Name)name+=" copy";
// The selected destination is an explicit user intent. Do not preserve the
// source scope or inherit the previously selected saved-view scope.
int destinationIndex=SaveDestination.SelectedIndex;var preset=new Plant3DClipper.Storage.ClipPreset{Name=name,Box=source?.Box.Clone()??ReadBox(),Units=source?.Units??(int)_document.Database.Insunits,ProjectScope=destinationIndex!=0,Shared=destinationIndex==2,Camera=source?.Camera?.Clone()};
// The camera is captured inside the action at save time, and only for new views. A new view
// becomes active and its box is applied or set, while a duplicate leaves the active view alone.
// The scope switches to the destination so the saved view is listed.
bool includeCamera=source==null&&IncludeCamera.IsChecked==true;return()=>{if(includeCamera)preset.Camera=CaptureView();store.Save(preset);if(source==null){
ClipperPaletteManager.SetActivePreset(preset,store);
if(Plant3DClipper.Core.ClipperService.IsActive)Plant3DClipper.Core.ClipperService.Apply(preset.Box.Clone());else Plant3DClipper.Core.ClipperService.SetBox(preset.Box.Clone());}Scope.SelectedIndex=destinationIndex;_selectedPresetId=preset.Id;_selectedPresetShared=preset.Shared;Refresh();ClipperPaletteManager.NotifyPresetsChanged();Report("Saved “"+preset.Name+"”.");};},true); }
private void SaveActiveClick(object sender,System.Windows.RoutedEventArgs e) { CaptureAndRun(()=>{var active=ClipperPaletteManager.ActivePreset??throw new InvalidOperationException("Activate a saved view before choosing Save view.");
// The key is captured so the action can detect that another view became active in between.
var activeKey=active.Key;
// The view must still come from the path the current store gives it. After the drawing moves, this
// path differs and the save is refused.
var store=Store();if(!string.Equals(active.SourcePath,ClipperPaletteManager.SourceFor(active.Preset,store),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("This view's storage location changed. Reactivate it from the current source before saving.");
// The compact palette has no fields, so it saves the live box.
Plant3DClipper.Models.ClipBox box;if(_compact)box=Plant3DClipper.Core.ClipperService.CurrentBox?.Clone()??throw new InvalidOperationException("Create a box first.");else box=ReadBox();
// The update goes through the store the view was activated from, then the saved box is applied or
// set. The camera is included only in the full palette when its option is checked.
var units=(int)_document.Database.Insunits;bool includeCamera=!_compact&&UpdateActiveCamera.IsChecked==true;return()=>{if(ClipperPaletteManager.ActivePreset?.Key!=activeKey)throw new InvalidOperationException("The active view changed before saving. Repeat Save view for the intended active view.");var updated=active.Store.UpdateActiveView(active.Preset.Id,box,units,includeCamera?CaptureView():null,includeCamera,active.Preset.Shared);ClipperPaletteManager.SetActivePreset(updated,active.Store);_editsPending=false;_activePresetModified=false;if(Plant3DClipper.Core.ClipperService.IsActive)Plant3DClipper.Core.ClipperService.Apply(updated.Box.Clone());else Plant3DClipper.Core.ClipperService.SetBox(updated.Box.Clone());Refresh();ClipperPaletteManager.NotifyPresetsChanged();Report("Saved changes to “"+updated.Name+"”.");};},true); }
/// <summary>
/// The view is reloaded by Id and Shared before renaming. The name is taken as typed, without
/// trimming.
/// </summary>
private void RenameClick(object sender, System.Windows.RoutedEventArgs e) { CaptureAndRun(()=>{var selected=Selected();var store=Store();string name=ViewName.Text;return()=>{var p=store.Load().FirstOrDefault(x=>x.Id==selected.Id&&x.Shared==selected.Shared)??throw new InvalidOperationException("That view was deleted.");p.Name=name;store.Save(p);if(ClipperPaletteManager.MatchesActive(p,store))ClipperPaletteManager.SetActivePreset(p,store);_selectedPresetId=p.Id;_selectedPresetShared=p.Shared;Refresh();ClipperPaletteManager.NotifyPresetsChanged();Report("Renamed view to “"+p.Name+"”.");};},true); }
/// <summary>
/// Confirmation happens inside the dispatched action. Deleting clears the active view if it
/// matches, but leaves the model display as it is.
/// </summary>
private void DeleteClick(object sender, System.Windows.RoutedEventArgs e) { CaptureAndRun(()=>{var p=Selected();var store=Store();return()=>{if(MessageBox.Show("Delete saved view “"+p.Name+"”?","Clipper",System.Windows.MessageBoxButton.YesNo,System.Windows.MessageBoxImage.Question)!=System.Windows.MessageBoxResult.Yes)return;store.Delete(p.Id,p.Shared);if(ClipperPaletteManager.MatchesActive(p,store))ClipperPaletteManager.SetActivePreset(null);if(_selectedPresetId==p.Id&&_selectedPresetShared==p.Shared)_selectedPresetId=null;Refresh();ClipperPaletteManager.NotifyPresetsChanged();Report("Deleted saved view. The active model display is unchanged.");};},true); }
/// <summary>
/// _closed is set first so posted callbacks return. Every subscription made in the constructor is
/// removed here.
/// </summary>
public void Shutdown() { _closed=true;Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged-= AutoCadSystemVariableChanged;_commitTimer.Stop();_commitTimer.Tick-= CommitTick;Plant3DClipper.Core.ClipperService.Changed-=ServiceChanged;Plant3DClipper.Core.ClipperService.FaceEdited-=FaceEdited;ClipperPaletteManager.DrawingInteractionStarting-=StopPendingCommit;ClipperPaletteManager.PresetsChanged-=ServiceChanged;ClipperPaletteManager.SavedColorChanged-=SavedColorChanged; }
/// <summary>
/// Writes made by Refresh are ignored. Any keystroke bumps the version, so a commit queued from
/// earlier text is discarded. The label is updated directly, without a full Refresh.
/// </summary>
private void DimensionChanged(object sender, System.Windows.Controls.TextChangedEventArgs e){ if(_refreshing)return; _dimensionCommitVersion++;_editsPending=true;_activePresetModified=true;var active=ClipperPaletteManager.ActivePreset;if(active!=null)SelectedLabel.Text="Active: "+active.Preset.Name+" · modified";}
/// <summary>
/// Restarting the timer resets its 250 ms countdown. This happens only with auto apply on and edits
/// pending.
/// </summary>
private void DimensionFocusLost(object sender,System.Windows.Input.KeyboardFocusChangedEventArgs e){if(_refreshing||!_editsPending)return;if(AutoApply.IsChecked==true){_commitTimer.Stop();_commitTimer.Start();}}
/// <summary>
/// Enter is marked handled and commits at once when auto apply is on. Without auto apply it only
/// stops the timer, leaving Apply to the user.
/// </summary>
private void DimensionKeyDown(object sender,System.Windows.Input.KeyEventArgs e){if(e.Key!=System.Windows.Input.Key.Enter)return;e.Handled=true;_commitTimer.Stop();if(AutoApply.IsChecked==true)CommitDimensions();}
/// <summary>
/// If focus moved into another dimension field, nothing commits yet. That field's own focus loss or
/// Enter commits later.
/// </summary>
private void CommitTick(object sender,EventArgs e){_commitTimer.Stop();if(!DimensionFields.Any(f=>f.IsKeyboardFocusWithin))CommitDimensions();}
/// <summary>
/// The version is captured when the commit is queued. For example, if version 7 is captured and the
/// user types again to make 8, the action returns without applying.
/// </summary>
private void CommitDimensions() { if(!_editsPending||_closed||AutoApply.IsChecked!=true||Plant3DClipper.Core.ClipperService.CurrentBox==null)return; CaptureAndRun(()=>{var b=ReadBox();int version=_dimensionCommitVersion;return()=>{if(_closed||version!=_dimensionCommitVersion)return;_editsPending=false;if(Plant3DClipper.Core.ClipperService.IsActive)Plant3DClipper.Core.ClipperService.Apply(b);else Plant3DClipper.Core.ClipperService.SetBox(b);};},true); }
/// <summary>
/// The view record is read from the editor, copied into a camera and disposed. A camera that fails
/// validation aborts the save with advice to save the box alone.
/// </summary>
private Plant3DClipper.Storage.ClipViewCamera CaptureView() { EnsureModelView(); using(var view=_document.Editor.GetCurrentView()){var camera=new Plant3DClipper.Storage.ClipViewCamera{TargetX=view.Target.X,TargetY=view.Target.Y,TargetZ=view.Target.Z,DirectionX=view.ViewDirection.X,DirectionY=view.ViewDirection.Y,DirectionZ=view.ViewDirection.Z,CenterX=view.CenterPoint.X,CenterY=view.CenterPoint.Y,Width=view.Width,Height=view.Height,Twist=view.ViewTwist,Perspective=view.PerspectiveEnabled,LensLength=view.LensLength};if(!camera.Validate())throw new InvalidOperationException("The current camera cannot be saved. Turn off Include camera and save the box alone.");return camera;}}
/// <summary>
/// The current view record is modified field by field and then set back as the current view.
/// </summary>
private void RestoreView(Plant3DClipper.Storage.ClipViewCamera camera) { if(!camera.Validate())throw new InvalidOperationException("The saved camera is invalid.");using(var rec=_document.Editor.GetCurrentView()){rec.Target=new Point3d(camera.TargetX,camera.TargetY,camera.TargetZ);rec.ViewDirection=new Vector3d(camera.DirectionX,camera.DirectionY,camera.DirectionZ);rec.CenterPoint=new Point2d(camera.CenterX,camera.CenterY);rec.Width=camera.Width;rec.Height=camera.Height;rec.ViewTwist=camera.Twist;rec.PerspectiveEnabled=camera.Perspective;rec.LensLength=camera.LensLength;_document.Editor.SetCurrentView(rec);} }
/// <summary>
/// TileMode false means a layout tab, and CVPORT 1 means paper space inside a layout. Either case,
/// or a missing document, stops the camera work.
/// </summary>
private void EnsureModelView() { if(_document==null||!_document.Database.TileMode||Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CVPORT"))==1)throw new InvalidOperationException("Switch to the Model tab before saving or activating a model camera."); }
}}
