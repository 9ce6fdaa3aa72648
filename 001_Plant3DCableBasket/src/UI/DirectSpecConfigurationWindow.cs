/*
 * Lets the user map part families in the target SPEC onto the roles of a working reference setup,
 * and saves the result as a DirectSpecConfiguration through the store. The saved configuration is
 * loaded first. Then Reload picks the reference roles from the selected source, Redraw rebuilds
 * one selector row per role through Add, and Build turns the chosen families into a configuration.
 * The Advanced expander round-trips the same data as JSON: expanding serializes the current
 * selections, and collapsing parses, normalizes and redraws. The local functions share closure
 * state (config, templates, referenceData, selections, preserveRaw), so rows and selections must
 * be rebuilt together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using Plant3DCableBasket.Configuration;
using Plant3DCableBasket.Geometry;
using Plant3DCableBasket.Resolution;
using MediaBrush = System.Windows.Media.Brushes;
namespace Plant3DCableBasket.UI;

internal sealed class DirectSpecConfigurationWindow:Window
{
 /// <summary>
 /// SPEC entries are offered only when loadReference is supplied, because Reload calls it for them;
 /// without it, referenceSpecs is ignored.
 /// </summary>
 internal DirectSpecConfigurationWindow(DirectSpecConfigurationStore store,SpecInventory inventory,IReadOnlyList<string>? referenceSpecs=null,Func<string,SpecInventory>? loadReference=null){Title="CableTray · choose replacement parts";Width=940;Height=670;
   // Keep Save visible on small screens.
   MaxHeight=Math.Max(400, SystemParameters.WorkArea.Height - 40);
   WindowStartupLocation=WindowStartupLocation.CenterOwner;
   var root=new StackPanel{Margin=new Thickness(20)}; Content=new ScrollViewer{Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
   root.Children.Add(SettingsStyle.Text($"Use parts from {inventory.SpecName}",20,bold:true));
   root.Children.Add(SettingsStyle.Text("Choose a working tray setup, then choose which parts in this SPEC should replace its parts. All available sizes and purchase details come from the new SPEC.",13,SettingsStyle.Muted));
   // A failed load falls back to defaults and keeps the message to show. Nothing is written unless
   // the user saves.
   string loadProblem="";DirectSpecConfiguration config; try{config=store.Load(inventory.SpecName);}catch(Exception ex){config=DirectSpecConfiguration.Defaults(inventory.SpecName);loadProblem=ex.Message;}
   if(loadProblem.Length>0)root.Children.Add(SettingsStyle.Text($"The saved setup could not be read. It has not been changed. Choose replacements to repair it, or Cancel. {loadProblem}",12,MediaBrush.Firebrick));
   // Each Reference picks one Reload branch: a Spec loads another SPEC, a Geometry filters the
   // default roles, and neither uses the current config.
   var refs=new List<Reference>{new("Current setup",null,null),new("Sheet tray · same shape as Simple Cabletray",null,"SimpleTray"),new("Wire basket · same shape as round-wire basket",null,"WireBasket")};
   // The target SPEC itself is left out of the list of references.
   if(loadReference!=null)refs.AddRange((referenceSpecs??[]).Where(s=>s!=inventory.SpecName).Select(s=>new Reference("SPEC: "+s,s,null)));
   root.Children.Add(SettingsStyle.Text("Use working setup from",14,bold:true));
   var source=new ComboBox{ItemsSource=refs,DisplayMemberPath=nameof(Reference.Name),SelectedIndex=0,Margin=new Thickness(0,6,0,12)};root.Children.Add(source);
   // Add fields one by one. A nested panel inside WrapPanel can grow as rows
   // are added and scrolls its own final selector out of view in WPF.
   var rows=new StackPanel();root.Children.Add(rows);var selections=new List<(DirectSpecRole Role,ComboBox Selector)>();
   var error=SettingsStyle.Text(loadProblem,13,MediaBrush.Firebrick);
   // templates holds the roles currently shown. referenceData is the inventory those roles come
   // from, and Add uses it only to label what is being replaced.
   var summary=SettingsStyle.Text("",12,SettingsStyle.Muted);List<DirectSpecRole> templates=[];var referenceData=inventory;
   root.Children.Add(summary);
   var addRow=new WrapPanel{Margin=new Thickness(0,4,0,10)};
   var additional=new ComboBox{ItemsSource=DirectSpecConfiguration.RoleNames.Select(r=>new RoleOption(r,DirectSpecReplacementModel.FriendlyRole(r))).ToArray(),DisplayMemberPath=nameof(RoleOption.Label),SelectedIndex=0,Width=160};
   // The new row takes its geometry from the first shown role, so added families match the current
   // setup's shape. Single expects exactly one default role with that geometry and role name.
   addRow.Children.Add(additional);addRow.Children.Add(SettingsStyle.Button("Add another part family",()=>{if(templates.FirstOrDefault()?.Geometry is not string geometry){error.Text="Choose a working setup first.";return;}var reference=DirectSpecConfiguration.Defaults(inventory.SpecName).Roles.Single(r=>r.Geometry==geometry&&r.Role==((RoleOption)additional.SelectedItem!).Role);Add(reference);}));root.Children.Add(addRow);
   root.Children.Add(SettingsStyle.Text("Replacement parts must have the same physical shape as the reference. This supports sheet trays and round-wire baskets; a mapping cannot add ladder or other geometry.",11,SettingsStyle.Muted));
   var raw=new TextBox{Text=config.ToJson(),AcceptsReturn=true,AcceptsTab=true,Height=230,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto};
   var parameterList=new StackPanel();parameterList.Children.Add(SettingsStyle.Text("Technical mappings / parameter names",14,bold:true));parameterList.Children.Add(raw);parameterList.Children.Add(new TextBox{IsReadOnly=true,Height=100,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Text=string.Join(Environment.NewLine,inventory.Parts.GroupBy(p=>(p.NativeClass,p.Description)).Select(g=>$"{g.Key.NativeClass} · {g.Key.Description} · {string.Join(", ",g.First().Parameters.Select(p=>$"{p.Key}={p.Value.ToString("G",CultureInfo.InvariantCulture)}"))}"))});
   var advanced=new Expander{Header="Advanced · JSON and native parameters",Content=parameterList,Margin=new Thickness(0,10,0,8)};root.Children.Add(advanced);
   // Expanding regenerates the JSON from the selectors, or from config when there are no rows. It
   // skips this once after a failed collapse so the user's edited text is not overwritten.
   bool preserveRaw=false;advanced.Expanded+=(_,_)=>{if(preserveRaw){preserveRaw=false;return;}try{raw.Text=selections.Count>0?Build().ToJson():config.ToJson();}catch(Exception ex){error.Text=ex.Message;}};
   // Collapsing adopts the edited JSON as config only after Parse and Normalize succeed, then
   // rebuilds rows from all its roles. On failure it reopens the expander and sets preserveRaw so
   // the Expanded handler keeps the text.
   advanced.Collapsed+=(_,_)=>{try{var parsed=DirectSpecConfiguration.Parse(raw.Text);parsed.Normalize(inventory);config=parsed;templates=[.. config.Roles];Redraw(templates);}catch(Exception ex){error.Text=ex.Message;preserveRaw=true;advanced.IsExpanded=true;}};
   root.Children.Add(error);var actions=new WrapPanel{Margin=new Thickness(0,10,0,0)};root.Children.Add(actions);
   // While expanded, the raw JSON is passed to Save as parsed, without Normalize here; otherwise
   // the mapping comes from the selectors. Setting DialogResult closes the dialog.
   actions.Children.Add(SettingsStyle.Button("Use these parts",()=>{try{var final=advanced.IsExpanded?DirectSpecConfiguration.Parse(raw.Text):Build();store.Save(final,inventory);DialogResult=true;}catch(Exception ex) when (ex is not OutOfMemoryException){error.Text=ex.Message;}},primary:true));
   // The prompt ends with the same mapping that saving would use: the raw JSON when expanded, else
   // Build.
   actions.Children.Add(SettingsStyle.Button("Copy AI prompt",()=>{try{Clipboard.SetText("Read the actual selected Plant 3D .pspc/.pspx spec files before proposing a CableTray schemaVersion 1 JSON configuration. Do not invent GUIDs, articles, dimensions or parameters. Inspect native class, script and numeric parameters of actual parts. Map only proven compatible SimpleTray or WireBasket geometry contracts and roles Straight, HorizontalBend, VerticalBend, Tee, Reducer. Parameters maps canonical names to actual native parameter names. Preserve exact specName. SimpleTray uses W,H,T,MODE; bends R,ANGLE,C and vertical DIRECTION; tee W,WB,H,T,MODE,A,B,C; reducer W1,W2,H,T,MODE,L,ALIGN,C. WireBasket replaces T,MODE with D,Q,S,P,E,BR,DETAIL; bends are 90 degrees with centreline R and vertical DIRECTION; tee A is main half length, B branch reach and R corner radius. Do not map ladder or arbitrary geometry to these models. Report unsupported or ambiguous contracts and missing data; use no fabricated defaults. Return JSON and explain compatibility evidence from actual spec rows. Ask me for the spec file location if absent."+Environment.NewLine+"Target SPEC: "+inventory.SpecName+Environment.NewLine+"Current mapping:"+Environment.NewLine+(advanced.IsExpanded?raw.Text:Build().ToJson()));}catch(Exception ex){error.Text=ex.Message;}}));
   actions.Children.Add(SettingsStyle.Button("Cancel",()=>DialogResult=false));root.Children.Add(SettingsStyle.Text($"Saved for you in this project: {store.UserPath(inventory.SpecName)}",11,SettingsStyle.Muted));
   source.SelectionChanged+=(_,_)=>Reload();
   Reload();

   // On any exception the message is shown and the previous rows stay. A SPEC reference loads that
   // SPEC's inventory and its saved setup; a geometry reference uses the built-in defaults for
   // that shape.
   void Reload(){try{if(source.SelectedItem is Reference{Spec:string s}){referenceData=loadReference!(s);templates=[.. DirectSpecReplacementModel.ReferenceRoles(store.Load(s),referenceData)];}else if(source.SelectedItem is Reference{Geometry:string geometry}){referenceData=inventory;templates=DirectSpecConfiguration.Defaults(inventory.SpecName).Roles.Where(r=>r.Geometry==geometry).ToList();}else{referenceData=inventory;templates=[.. DirectSpecReplacementModel.ReferenceRoles(config,inventory)];}Redraw(templates);error.Text="";}catch(Exception ex){error.Text=ex.Message;}}

   void Add(DirectSpecRole reference)
   {
      // Index 0 is a null family meaning unused, so a row with no unique match stays unmapped and
      // Build skips it.
      var targets=DirectSpecReplacementModel.Families(inventory,reference).Select(f=>new Target(f,f.Label)).Prepend(new Target(null,"Not used / no matching part")).ToArray();
      var choice=new ComboBox{ItemsSource=targets,DisplayMemberPath=nameof(Target.Label),SelectedIndex=0,MinWidth=380,MaxDropDownHeight=300,Margin=new Thickness(8,0,0,0)};
      // This finds the saved role for the same geometry, role and script. Part GUIDs must match in
      // order only when both sides have them.
      var existing=config.Roles.FirstOrDefault(r=>r.Geometry==reference.Geometry&&r.Role==reference.Role&&r.Script==reference.Script&&(r.PartGuids==null||reference.PartGuids==null||r.PartGuids.SequenceEqual(reference.PartGuids)));
      // The preselected family must have the saved (or reference) script and, when the reference
      // lists GUIDs, the same GUID set in any order. Two families with that script and no GUIDs
      // give two candidates, so nothing is preselected.
      var desired=existing?.Script??reference.Script;var candidate=targets.Where(t=>t.Family?.Script==desired&&(reference.PartGuids==null||t.Family!.PartGuids.OrderBy(g=>g).SequenceEqual(reference.PartGuids.OrderBy(g=>g)))).ToArray();if(candidate.Length==1)choice.SelectedItem=candidate[0];
      var row=new Grid{Margin=new Thickness(0,5,0,8)};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(270)});row.ColumnDefinitions.Add(new ColumnDefinition());
      var left=new StackPanel();left.Children.Add(SettingsStyle.Text(DirectSpecReplacementModel.FriendlyRole(reference.Role),14,bold:true));
      // The families being replaced are looked up in the reference inventory and share at least
      // one GUID (ordinal) when GUIDs are given. With none found, the label falls back to the
      // geometry name.
      var usedFamilies=DirectSpecReplacementModel.Families(referenceData,reference).Where(f=>f.Script==reference.Script&&(reference.PartGuids==null||f.PartGuids.Intersect(reference.PartGuids,StringComparer.Ordinal).Any())).ToArray();
      left.Children.Add(SettingsStyle.Text("Instead of "+(usedFamilies.Length>0?string.Join(" / ",usedFamilies.Select(f=>f.Label)):DirectSpecReplacementModel.FriendlyGeometry(reference.Geometry)),11,SettingsStyle.Muted));
      row.Children.Add(left);Grid.SetColumn(choice,1);row.Children.Add(choice);rows.Children.Add(row);selections.Add((reference,choice));

   }
   // Clearing rows and selections together keeps each selector aligned with its role.
   void Redraw(IReadOnlyList<DirectSpecRole> roles){rows.Children.Clear();selections.Clear();foreach(var role in roles)Add(role);
     summary.Text=roles.Count==0?"No working families were found. Choose a sheet-tray or wire-basket reference above.":"Use the part on the right instead. A family includes its available sizes; you do not need to map each size separately.";}
   // Each mapped row becomes a replacement role built against the target inventory, and the whole
   // set is stored under the target SPEC name.
   DirectSpecConfiguration Build()=>DirectSpecReplacementModel.Configuration(inventory.SpecName,selections.Where(s=>((Target)s.Selector.SelectedItem!).Family!=null).Select(s=>DirectSpecReplacementModel.Replace(s.Role,((Target)s.Selector.SelectedItem!).Family!,inventory)));
 }
 /// <summary>
 /// With both Spec and Geometry null, the entry means the current saved setup.
 /// </summary>
 sealed record Reference(string Name,string? Spec,string? Geometry);
 /// <summary>
 /// A null Family marks the "Not used" choice.
 /// </summary>
 sealed record Target(DirectSpecFamily? Family,string Label);
 /// <summary>
 /// Role is the internal name passed to the default-role lookup; Label is only displayed.
 /// </summary>
 sealed record RoleOption(string Role,string Label);
}
