/*
 * A Windows Forms editor for animated banners. BuildWorkspace creates a dark workspace: a tool
 * column, a right panel holding three clickable picture boxes, a frame timeline and a scaled
 * preview. The frames list holds each frame's base bitmap and layers, and currentFrame indexes
 * into it. NewProject resets that list to one blank frame at the canvas size. Changing the banner
 * size always calls NewProject. Changing the language rebuilds every control through
 * BuildWorkspace, keeps the right-panel images, then resyncs the size box, frame strip, legend and
 * preview.
 */
using System.Text.Json; using System.Text.Json.Serialization; using System.Text; using System.Net; using System.Diagnostics;
namespace ObriDex{ public partial class Form1:Form{
/// <summary>
/// CW and CH are shorthands for the canvas size. previewScale is the display multiplier, which
/// FitPreview recomputes within 0.05 to 2.0.
/// </summary>
int CW=>canvasWidth; int CH=>canvasHeight; int canvasWidth=320; int canvasHeight=50; double previewScale=2.0;
/// <summary>
/// The bitmaps held by these frames are released through DisposeFrameResources before the list is
/// cleared in NewProject.
/// </summary>
readonly List<FrameData> frames=new(); readonly Stopwatch previewClock=new(); int currentFrame=0; int playIndex=0; bool playing;
long previewFrameStartMs;
Color backgroundColor=Color.White;
string gbanner1ClickUrl="", gbanner2ClickUrl="", gbanner3ClickUrl="";
readonly List<MemoryStream> gbannerStreams=[];
PictureBox preview=null!;
Label previewTitle=null!; Panel previewHeader=null!; Panel previewHost=null!;
/// <summary>
/// syncingBannerSize stops SelectedIndexChanged from acting while SyncBannerSize sets the index in
/// code. A selectedLayer of -1 means no layer is selected.
/// </summary>
ComboBox bannerSize=null!; bool syncingBannerSize; FlowLayoutPanel frameStrip=null!; ToolStripStatusLabel status=null!; System.Windows.Forms.Timer timer=null!; int selectedLayer=-1;
/// <summary>
/// syncingDuration plays the same guard role for the frameDuration box, so a displayed value is not
/// written back into the frame.
/// </summary>
int resizeHandle=-1; PictureBox gbanner1=null!, gbanner2=null!, gbanner3=null!; NumericUpDown frameDuration=null!; bool syncingDuration;
/// <summary>
/// legendButtonFont is a single field shared by every legend button, so rebuilding the legend does
/// not create fonts. nextAnimationId restarts at 1 in ClearAnimationRecords.
/// </summary>
readonly List<AnimationRecord> animations=new(); int nextAnimationId=1; FlowLayoutPanel animationLegend=null!; readonly Font legendButtonFont=new("Segoe UI",8);
Button languageButton=null!;
string currentLanguage=string.Empty;
/// <summary>
/// The drag and resize starting state is captured when the mouse goes down. The MouseUp handler
/// clears both flags.
/// </summary>
bool draggingLayer; Point dragStart; Point layerStart; bool resizingLayer; Rectangle resizeStartBounds; float resizeStartFontSize; readonly Color panel=Color.FromArgb(31,35,44), surface=Color.FromArgb(40,44,54);
List<FrameData> previewPlaybackFrames=new();
/// <summary>
/// BuildWorkspace must run before NewProject, because NewProject fills frameStrip, frameDuration
/// and the preview that BuildWorkspace creates.
/// </summary>
public Form1(){InitializeComponent();WindowState=FormWindowState.Maximized;BuildWorkspace();NewProject();LoadGBanners();}
/// <summary>
/// The caller owns the returned bitmap, which always takes the current canvas size.
/// </summary>
Bitmap Blank(Color c){var b=new Bitmap(CW,CH);using var g=Graphics.FromImage(b);g.Clear(c);return b;}
/// <summary>
/// The shared BeldevexLanguage.Current is set before every lookup, so translations follow
/// currentLanguage even after it changes.
/// </summary>
string T(string key){BeldevexLanguage.Current=currentLanguage;return BeldevexLanguage.T(key);}
Button B(string text,int width=92){var b=new Button{Text=text,Width=width,Height=36,FlatStyle=FlatStyle.Flat,BackColor=surface,ForeColor=Color.White,Margin=new Padding(4),Cursor=Cursors.Hand};b.FlatAppearance.BorderColor=Color.FromArgb(75,82,96);return b;}
/// <summary>
/// This method runs at construction and again after every language choice, so it first tears down
/// whatever the previous build left.
/// </summary>
void BuildWorkspace(){
// Default to English on startup — do NOT auto-detect system locale.
if(string.IsNullOrEmpty(currentLanguage)){currentLanguage="en";}
BeldevexLanguage.Current=currentLanguage;
// The null-conditional calls cover the first run, when the timer and preview fields are still
// null. The old preview's menu is disposed here while the field still reaches it.
timer?.Dispose();preview?.ContextMenuStrip?.Dispose();
// Every top-level control is removed and disposed, so the fields below are all reassigned to new
// instances.
ClearAndDispose(Controls);
var top=new Panel{Dock=DockStyle.Top,Height=64,BackColor=panel};
var title=new Label{Text="BeldevexGIF Studio",AutoSize=true,Font=new Font("Segoe UI",17,FontStyle.Bold),ForeColor=Color.White,Location=new Point(18,16)};
var menus=new FlowLayoutPanel{Dock=DockStyle.Right,Width=560,Height=60,Padding=new Padding(0,10,8,0),WrapContents=false};
var bNew=B(T("New"),70); var bOpen=B(T("Open"),70); var bSave=B(T("Save"),70); var bExport=B(T("Export GIF"),110);
// ---- Language button with flag ----
languageButton=B("Language",120);
languageButton.Margin=new Padding(20,3,3,3);
// Store the context menu in a variable so we can show it.
var languageMenu=new ContextMenuStrip();
// Each item's handler switches the language and rebuilds the whole workspace (see
// AddLangMenuItem).
AddLangMenuItem(languageMenu,"en","English"); AddLangMenuItem(languageMenu,"es","Español"); AddLangMenuItem(languageMenu,"fr","Français");
AddLangMenuItem(languageMenu,"de","Deutsch"); AddLangMenuItem(languageMenu,"it","Italiano"); AddLangMenuItem(languageMenu,"pt","Português");
AddLangMenuItem(languageMenu,"ja","日本語"); AddLangMenuItem(languageMenu,"ko","한국어"); AddLangMenuItem(languageMenu,"zh","中文");
// Set initial label and flag from loaded language.
languageButton.Text=currentLanguage switch{
    "es"=>"Español","fr"=>"Français","de"=>"Deutsch",
    "it"=>"Italiano","pt"=>"Português","ja"=>"日本語",
    "ko"=>"한국어","zh"=>"中文",_=>"English"};
languageButton.Image=CreateFlagBitmap(currentLanguage);
languageButton.ImageAlign=ContentAlignment.MiddleLeft;
languageButton.TextImageRelation=TextImageRelation.ImageBeforeText;
// The menu opens just below the button's bottom-left corner.
languageButton.Click+=(s,e2)=>languageMenu.Show(languageButton,new Point(0,languageButton.Height));
// Wire remaining menu-bar buttons (languageButton already wired above).
bNew.Click+=(s,e2)=>NewProject(); bOpen.Click+=(s,e2)=>OpenProject(); bSave.Click+=(s,e2)=>SaveProject(); bExport.Click+=(s,e2)=>ExportGif();
menus.Controls.AddRange(new Control[]{bNew,bOpen,bSave,bExport,languageButton});
top.Controls.Add(menus);top.Controls.Add(title);
var left=new Panel{Dock=DockStyle.Left,Width=180,BackColor=panel,Padding=new Padding(12)};
var tools=new Label{Text=T("TOOLS"),Dock=DockStyle.Top,Height=34,ForeColor=Color.LightGray,Font=new Font("Segoe UI",10,FontStyle.Bold)};
var toolStack=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};
var sizeLabel=new Label{Text=T("BANNER SIZE"),Width=145,Height=24,ForeColor=Color.LightGray,Font=new Font("Segoe UI",9,FontStyle.Bold)};
bannerSize=new NoArrowComboBox{Width=145,DropDownStyle=ComboBoxStyle.DropDownList};
// The order of these items must match the width and height arrays in BannerSizeChanged, with index
// 12 as the custom entry. SelectedIndex is set before the change handler is attached, so a rebuild
// does not reset the project.
bannerSize.Items.AddRange(new object[]{"320 x 50","468 x 60","728 x 90","970 x 90","970 x 250","300 x 250","336 x 280","300 x 600","160 x 600","120 x 600","250 x 250","200 x 200",T("Custom Size...")});bannerSize.SelectedIndex=0;
bannerSize.SelectedIndexChanged+=(s,e2)=>BannerSizeChanged();
var bAddImage=B(T("Add Image"),145); var bText=B(T("Add Text"),145); var bEditText=B(T("Edit Text"),145); var bAnimations=B(T("Animation Effects"),145); var bUpdateAnimations=B(T("Update All"),145); var bRunTests=B(T("Run Tests"),145); var bUndoAnimation=B(T("Undo Animation"),145); var bReplace=B(T("Replace Image"),145); var bDelete=B(T("Delete Selected"),145); var bBackground=B(T("Background"),145); var bClearFrame=B(T("Clear Frame"),145);
bAddImage.Click+=(s,e2)=>AddImage(); bText.Click+=(s,e2)=>AddText(); bEditText.Click+=(s,e2)=>EditSelectedText(); bAnimations.Click+=(s,e2)=>ShowAnimationEffects(); bUpdateAnimations.Click+=(s,e2)=>UpdateAllAnimations(); bRunTests.Click+=(s,e2)=>RunAutomatedRegressionTests(); bUndoAnimation.Click+=(s,e2)=>UndoAnimation(); bReplace.Click+=(s,e2)=>ReplaceSelectedImage(); bDelete.Click+=(s,e2)=>DeleteSelectedLayer(); bBackground.Click+=(s,e2)=>ChooseBackground(); bClearFrame.Click+=(s,e2)=>ClearFrame();
var animationsLabel=new Label{Text=T("ANIMATIONS"),Width=145,Height=26,Margin=new Padding(0,10,0,0),ForeColor=Color.LightGray,Font=new Font("Segoe UI",9,FontStyle.Bold)};
animationLegend=new FlowLayoutPanel{Width=145,Height=220,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Margin=new Padding(0)};
toolStack.Controls.AddRange(new Control[]{sizeLabel,bannerSize,bAddImage,bText,bEditText,bAnimations,bUpdateAnimations,bRunTests,bUndoAnimation,bReplace,bDelete,bBackground,bClearFrame,animationsLabel,animationLegend});
// With docking, the last-added control is laid out first. The Top label therefore takes the top
// strip, and the Fill stack gets the space below it.
left.Controls.Add(toolStack);left.Controls.Add(tools);
// ---- GBanner panel (right side) ----
var gpanel=new Panel{Dock=DockStyle.Right,Width=288,BackColor=panel,Padding=new Padding(14),AutoScroll=true};
var gpanelHeader=new Panel{Dock=DockStyle.Top,Height=64,BackColor=panel};
var gpanelSpacer=new Panel{Dock=DockStyle.Top,Height=250,BackColor=panel,Padding=new Padding(0,0,0,20)};
gbanner1=new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.FromArgb(55,60,72),BorderStyle=BorderStyle.FixedSingle,Cursor=Cursors.Hand,AccessibleName="Gbanner1 placeholder"};
gpanelSpacer.Controls.Add(gbanner1);
var gpanelSpacer2=new Panel{Dock=DockStyle.Top,Height=250,BackColor=panel,Padding=new Padding(0,0,0,20)};
gbanner2=new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.FromArgb(55,60,72),BorderStyle=BorderStyle.FixedSingle,Cursor=Cursors.Hand,AccessibleName="Gbanner2 placeholder"};
gpanelSpacer2.Controls.Add(gbanner2);
var gpanelSpacer3=new Panel{Dock=DockStyle.Top,Height=230,BackColor=panel};
gbanner3=new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.FromArgb(55,60,72),BorderStyle=BorderStyle.FixedSingle,Cursor=Cursors.Hand,AccessibleName="Gbanner3 placeholder"};
gpanelSpacer3.Controls.Add(gbanner3);
gbanner1.Click+=(s,e2)=>OpenGBanner(gbanner1ClickUrl);
gbanner2.Click+=(s,e2)=>OpenGBanner(gbanner2ClickUrl);
gbanner3.Click+=(s,e2)=>OpenGBanner(gbanner3ClickUrl);
// The Top-docked panels are added in reverse order, so the header ends up at the top, followed by
// gbanner1, gbanner2 and then gbanner3.
gpanel.Controls.Add(gpanelSpacer3);
gpanel.Controls.Add(gpanelSpacer2);
gpanel.Controls.Add(gpanelSpacer);
gpanel.Controls.Add(gpanelHeader);
// Bottom strip: timeline + frames
var bottom=new Panel{Dock=DockStyle.Bottom,Height=178,BackColor=panel,Padding=new Padding(12)};
var timelineLabel=new Label{Text=T("FRAMES / TIMELINE"),Dock=DockStyle.Top,Height=28,ForeColor=Color.LightGray,Font=new Font("Segoe UI",10,FontStyle.Bold)};
var timelineControls=new FlowLayoutPanel{Dock=DockStyle.Left,Width=205,Padding=new Padding(0,35,0,0),WrapContents=true};
var playButton=B(T("Play"),88);var stopButton=B(T("Stop"),88);
playButton.Click+=(s,e2)=>TogglePreview(); stopButton.Click+=(s,e2)=>StopPreview();
var durationLabel=new Label{Text=T("Frame Timing (ms)"),Width=112,Height=28,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Color.LightGray,Margin=new Padding(4,8,0,0)};
// The allowed range is 20 to 60000 ms. ShowCurrentFrame clamps a stored duration into this range
// for display only.
frameDuration=new NumericUpDown{Minimum=20,Maximum=60000,Increment=50,Value=500,Width=76,Height=28,Margin=new Padding(0,8,4,0)};
frameDuration.ValueChanged+=(s,e2)=>UpdateFrameDuration();
timelineControls.Controls.AddRange(new Control[]{playButton,stopButton,durationLabel,frameDuration});
frameStrip=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,WrapContents=false,Padding=new Padding(8,30,8,8)};bottom.Controls.Add(frameStrip);bottom.Controls.Add(timelineControls);bottom.Controls.Add(timelineLabel);timelineLabel.BringToFront();
// The holder's top padding of 64 equals the height of the top bar.
var holder=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(20,23,29),Padding=new Padding(0,64,0,0)};
previewTitle=new Label{Text=$"{CW} x {CH} BANNER PREVIEW | {previewScale*100:0}% VIEW",AutoSize=true,ForeColor=Color.White,Font=new Font("Segoe UI",9,FontStyle.Bold)};
// The preview's size is the canvas size times the scale. For example, 320 x 50 at 2.0 gives 640 x
// 100. FitPreview resizes it later.
preview=new PictureBox{Width=(int)Math.Round(CW*previewScale),Height=(int)Math.Round(CH*previewScale),SizeMode=PictureBoxSizeMode.StretchImage,BorderStyle=BorderStyle.FixedSingle,BackColor=Color.White,Cursor=Cursors.Default};
preview.Paint+=PreviewPaint;
var layerMenu=new ContextMenuStrip();
layerMenu.Items.Add("Bring to Front",null,(s,e2)=>BringLayerToFront());
layerMenu.Items.Add("Bring Forward",null,(s,e2)=>BringLayerForward());
layerMenu.Items.Add(new ToolStripSeparator());
layerMenu.Items.Add("Send Backward",null,(s,e2)=>SendLayerBackward());
layerMenu.Items.Add("Send to Back",null,(s,e2)=>SendLayerToBack());
layerMenu.Items.Add(new ToolStripSeparator());
layerMenu.Items.Add("Align Left",null,(s,e2)=>AlignLayerLeft()); layerMenu.Items.Add("Align Center",null,(s,e2)=>AlignLayerCenter()); layerMenu.Items.Add("Align Right",null,(s,e2)=>AlignLayerRight());
preview.ContextMenuStrip=layerMenu;
// The current frame's cache is invalidated and the image rebuilt only when a drag or resize was
// active. Both flags are cleared afterwards either way.
preview.MouseDown+=PreviewMouseDown;preview.MouseMove+=PreviewMouseMove;preview.MouseUp+=(s,e2)=>{if(draggingLayer||resizingLayer){InvalidateCurrentFrame();UpdatePreviewImage();}draggingLayer=false;resizingLayer=false;return;};
// Key handling (once: a language change runs BuildWorkspace again)
if(!KeyPreview){KeyPreview=true;KeyDown+=(s,e2)=>{if(e2.Control&&e2.KeyCode==Keys.Z){UndoAnimation();e2.Handled=true;}return;};}
// previewHeader is never added to a container and stays hidden. previewTitle is brought to the
// front so it draws over the preview.
previewHeader=new Panel{Visible=false};previewHost=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(20,23,29)};previewTitle.AutoSize=false;previewTitle.Height=20;previewTitle.TextAlign=ContentAlignment.MiddleRight;previewHost.Controls.Add(preview);previewHost.Controls.Add(previewTitle);previewTitle.BringToFront();
holder.Controls.Add(previewHost);
previewHost.Resize+=(s,e2)=>FitPreview();
var statusStrip=new StatusStrip{BackColor=Color.FromArgb(17,20,25),ForeColor=Color.LightGray};status=new ToolStripStatusLabel("Ready");statusStrip.Items.Add(status);
// A new timer is created on each build. The previous one is disposed at the start of the next
// build.
timer=new System.Windows.Forms.Timer();timer.Tick+=(s,e2)=>PreviewTick();
Controls.Add(holder);Controls.Add(left);Controls.Add(gpanel);Controls.Add(bottom);Controls.Add(top);Controls.Add(statusStrip);top.BringToFront();statusStrip.BringToFront();
}
void BannerSizeChanged(){if(syncingBannerSize||bannerSize.SelectedIndex<0)return;
// Index 12 opens the custom dialog. If it is cancelled, SyncBannerSize puts the combo back on the
// current size and the project is kept. Otherwise the index selects from the aligned arrays. For
// example, index 4 gives 970 x 250.
if(bannerSize.SelectedIndex==12){using var d=new CustomSizeDialog(CW,CH);if(d.ShowDialog(this)!=DialogResult.OK){SyncBannerSize();return;}canvasWidth=d.WidthValue;canvasHeight=d.HeightValue;}
else{int[] w={320,468,728,970,970,300,336,300,160,120,250,200};int[] h={50,60,90,90,250,250,280,600,600,600,250,200};canvasWidth=w[bannerSize.SelectedIndex];canvasHeight=h[bannerSize.SelectedIndex];}
// Frames are sized to the canvas, so any accepted size change discards the project and starts a
// blank one.
NewProject();}
/// <summary>
/// The index is found by matching the "W x H" text. A size that is not a preset, such as 500 x 100,
/// finds no match and falls back to 12, and the check against 12 keeps a match on the custom entry
/// out. The flag stops this from reopening the dialog or resetting the project.
/// </summary>
void SyncBannerSize(){int i=bannerSize.Items.IndexOf($"{CW} x {CH}");syncingBannerSize=true;bannerSize.SelectedIndex=i>=0&&i<12?i:12;syncingBannerSize=false;}
/// <summary>
/// For example, with a 700 x 300 host and a 320 x 50 canvas, the available area is 660 x 260. The
/// scale is min(2.0, 2.06, 5.2) = 2.0, giving a 640 x 100 preview at left 30 and top 100. The frame
/// cache is invalidated only when the scale really changes and playback is stopped.
/// </summary>
void FitPreview(){if(previewHost==null||preview==null||previewTitle==null||previewHeader==null)return;previewTitle.Visible=false;int availableWidth=Math.Max(1,previewHost.ClientSize.Width-40);int availableHeight=Math.Max(1,previewHost.ClientSize.Height-40);double oldScale=previewScale;previewScale=Math.Min(2.0,Math.Min((double)availableWidth/CW,(double)availableHeight/CH));previewScale=Math.Max(0.05,previewScale);if(frames.Count>0&&!playing&&Math.Abs(oldScale-previewScale)>0.0001)InvalidateCurrentFrame();preview.Width=Math.Max(1,(int)Math.Round(CW*previewScale));preview.Height=Math.Max(1,(int)Math.Round(CH*previewScale));preview.Left=Math.Max(10,(previewHost.ClientSize.Width-preview.Width)/2);preview.Top=Math.Max(10,(previewHost.ClientSize.Height-preview.Height)/2);previewTitle.Width=300;previewTitle.Left=Math.Max(10,previewHost.ClientSize.Width-previewTitle.Width-12);previewTitle.Top=Math.Max(10,previewHost.ClientSize.Height-previewTitle.Height-10);previewTitle.Text=$"{CW} x {CH} BANNER PREVIEW | {previewScale*100:0}% VIEW";preview.Invalidate();}
/// <summary>
/// The controls are copied to a list before Clear, so that disposing them does not change the
/// collection being walked.
/// </summary>
void ClearAndDispose(Control.ControlCollection controls){var old=controls.Cast<Control>().ToList();controls.Clear();old.ForEach(c=>c.Dispose());}
/// <summary>
/// This releases the preview cache, each layer's cached image and the base bitmap.
/// </summary>
void DisposeFrameResources(FrameData f){f.PreviewCache?.Dispose();foreach(var l in f.Layers)l.CachedImage?.Dispose();f.BaseImage.Dispose();}
/// <summary>
/// Any playback is stopped before the old bitmaps are disposed. The project then restarts with one
/// white 500 ms frame at index 0.
/// </summary>
void NewProject(){StopPreview();foreach(var o in frames)DisposeFrameResources(o);frames.Clear();ClearAnimationRecords();backgroundColor=Color.White;frames.Add(new FrameData{BaseImage=Blank(backgroundColor),Duration=500});currentFrame=0;ShowCurrentFrame();RefreshFrames();FitPreview();SetStatus($"New {CW} x {CH} project");}
/// <summary>
/// selectedLayer is only lowered, to the last layer index, or to -1 when the frame has no layers.
/// For example, a stored 10 ms duration displays as 20, and the syncing flag keeps that 20 from
/// being saved.
/// </summary>
void ShowCurrentFrame(){if(frames.Count==0)return;selectedLayer=Math.Min(selectedLayer,frames[currentFrame].Layers.Count-1);if(frameDuration!=null){syncingDuration=true;frameDuration.Value=(decimal)Math.Clamp(frames[currentFrame].Duration,(int)frameDuration.Minimum,(int)frameDuration.Maximum);syncingDuration=false;}UpdatePreviewImage();SetStatus($"{T("Frame")} {currentFrame+1} {T("of")} {frames.Count}  |  {frames[currentFrame].Duration} ms");}
/// <summary>
/// n copies the loop index, so each button's closure keeps its own frame number. Clicking a frame
/// stops playback, shows that frame and rebuilds the strip so the highlight moves. The add,
/// duplicate and delete buttons always come after the frame buttons.
/// </summary>
void RefreshFrames(){frameStrip.SuspendLayout();ClearAndDispose(frameStrip.Controls);for(int i=0;i<frames.Count;i++){int n=i;var b=B($"{T("Frame")} {i+1}\n{frames[i].Duration} ms",105);b.Height=82;if(i==currentFrame)b.BackColor=Color.FromArgb(58,91,145);b.Click+=(_,_)=>{StopPreview();currentFrame=n;ShowCurrentFrame();RefreshFrames();};frameStrip.Controls.Add(b);}var add=B(T("+ Frame"),90);add.Height=82;add.Click+=(_,_)=>AddFrame();var dup=B(T("Duplicate"),90);dup.Height=82;dup.Click+=(_,_)=>DuplicateFrame();var delf=B(T("Delete"),80);delf.Height=82;delf.Click+=(_,_)=>DeleteFrame();frameStrip.Controls.Add(add);frameStrip.Controls.Add(dup);frameStrip.Controls.Add(delf);frameStrip.ResumeLayout();}
/// <summary>
/// Entries are sorted by LegendOrder, with ties broken by Id. A gray placeholder label appears when
/// there are no animations.
/// </summary>
void RefreshAnimationLegend(){if(animationLegend==null)return;animationLegend.SuspendLayout();ClearAndDispose(animationLegend.Controls);var ordered=animations.OrderBy(a=>a.LegendOrder).ThenBy(a=>a.Id).ToList();if(ordered.Count==0)animationLegend.Controls.Add(new Label{Text=T("No animations"),Width=125,Height=24,ForeColor=Color.Gray});
// Each entry shows the record's Id and its translated effect name, plus four buttons whose
// closures capture that record.
foreach(var a in ordered){var entry=new FlowLayoutPanel{Width=125,Height=84,Margin=new Padding(0,0,0,6)};entry.Controls.Add(new Label{Text=$"{a.Id}. {T(a.Effect)}",Width=122,Height=20,ForeColor=Color.White});foreach(var(text,action)in new(string,Action)[]{(T("Edit"),()=>EditAnimation(a)),(T("Up"),()=>MoveAnimation(a,-1)),(T("Down"),()=>MoveAnimation(a,1)),(T("Delete"),()=>DeleteAnimation(a))}){var b=B(text,58);b.Height=26;b.Margin=new Padding(1);b.Font=legendButtonFont;b.Click+=(_,_)=>action();entry.Controls.Add(b);}animationLegend.Controls.Add(entry);}animationLegend.ResumeLayout();}
/// <summary>
/// The three images are taken before the rebuild replaces the picture boxes, then put on the new
/// ones. The size combo is resynced because the rebuilt one starts at index 0.
/// </summary>
void AddLangMenuItem(ContextMenuStrip menu,string code,string name){menu.Items.Add(name,CreateFlagBitmap(code),(s,e2)=>{StopPreview();currentLanguage=code;var banners=new[]{gbanner1.Image,gbanner2.Image,gbanner3.Image};BuildWorkspace();gbanner1.Image=banners[0];gbanner2.Image=banners[1];gbanner3.Image=banners[2];SyncBannerSize();ShowCurrentFrame();RefreshFrames();RefreshAnimationLegend();FitPreview();});}
/// <summary>
/// A change made in code while syncingDuration is set, or made when there are no frames, is
/// ignored. Otherwise the value is stored on the current frame, and the status bar and frame
/// buttons are refreshed.
/// </summary>
void UpdateFrameDuration(){if(syncingDuration||frames.Count==0)return;frames[currentFrame].Duration=(int)frameDuration.Value;ShowCurrentFrame();RefreshFrames();}
/// <summary>
/// Resetting the counter means Ids count up from 1 again in the next project.
/// </summary>
void ClearAnimationRecords(){animations.Clear();nextAnimationId=1;RefreshAnimationLegend();}
/// <summary>
/// The new frame uses the current background color and 500 ms, and becomes the selected frame.
/// </summary>
void AddFrame(){StopPreview();frames.Add(new FrameData{BaseImage=Blank(backgroundColor),Duration=500});currentFrame=frames.Count-1;ShowCurrentFrame();RefreshFrames();}
}}
