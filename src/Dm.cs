/*
 * Shared palette, font, layout, drawing and text-formatting helpers used to build and paint the
 * app's forms. Drawing helpers create their own fonts, brushes and pens per call and dispose them
 * before returning. Formatters turn raw counts (seconds, millivolts, bytes) into short display
 * strings, each showing a dash for negative input. Bilingual strings pass a Russian and an English
 * text to Lang.T.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Dm {
    public static readonly Color Ink=Color.FromArgb(25,29,35), Muted=Color.FromArgb(91,101,115), Line=Color.FromArgb(221,226,231), Bg=Color.FromArgb(242,244,247);
    public static readonly Color Yellow=Color.FromArgb(255,193,7), Dark=Color.FromArgb(17,18,20), Green=Color.FromArgb(0,119,82), Bad=Color.FromArgb(179,49,36), Amber=Color.FromArgb(151,87,0), White=Color.White, Pale=Color.FromArgb(191,198,206);
    /// <summary>
    /// Sizes are in pixels rather than points. Each call returns a new Font that the caller owns
    /// and must dispose.
    /// </summary>
    public static Font F(float n,bool bold=false,bool mono=false){return new Font(mono?"Consolas":"Segoe UI",n,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel);}
    /// <summary>
    /// TabIndex is the child count before adding, so tab order follows the order of Put calls on a
    /// parent.
    /// </summary>
    public static void Put(Control parent,Control c,int x,int y,int w,int h){c.SetBounds(x,y,w,h);c.TabIndex=parent.Controls.Count;parent.Controls.Add(c);}
    /// <summary>
    /// Draws one vertically centred line with no wrapping and an ellipsis when it does not fit.
    /// Null text draws as an empty string.
    /// </summary>
    public static void T(Graphics g,string text,int x,int y,int w,int h,float size,Color color,bool bold=false,bool right=false,bool mono=false){using(Font f=F(size,bold,mono))using(SolidBrush b=new SolidBrush(color))using(StringFormat s=new StringFormat{Alignment=right?StringAlignment.Far:StringAlignment.Near,LineAlignment=StringAlignment.Center,FormatFlags=StringFormatFlags.NoWrap,Trimming=StringTrimming.EllipsisCharacter})g.DrawString(text ?? "",f,b,new RectangleF(x,y,w,h),s);}
    public static void T(Graphics g,string text,int x,int y,int w,int h,float size){T(g,text,x,y,w,h,size,Muted);}
    public static void Rule(Graphics g,int x,int y,int w){using(Pen p=new Pen(Line))g.DrawLine(p,x,y,x+w,y);}
    /// <summary>
    /// Builds a rounded rectangle from four quarter arcs of diameter 2r. For example, x=0, w=100,
    /// r=10 puts the left arcs at x 0 and the right arcs at x 80.
    /// </summary>
    public static GraphicsPath Round(int x,int y,int w,int h,int r){GraphicsPath p=new GraphicsPath();int d=r*2;p.AddArc(x,y,d,d,180,90);p.AddArc(x+w-d,y,d,d,270,90);p.AddArc(x+w-d,y+h-d,d,d,0,90);p.AddArc(x,y+h-d,d,d,90,90);p.CloseFigure();return p;}
    public static void Box(Graphics g,int x,int y,int w,int h){Box(g,x,y,w,h,White,Line,10);}
    public static void Box(Graphics g,int x,int y,int w,int h,Color fill,Color edge,int radius=10){using(GraphicsPath p=Round(x,y,w,h,radius))using(SolidBrush b=new SolidBrush(fill))using(Pen e=new Pen(edge)){g.FillPath(b,p);g.DrawPath(e,p);}}
    /// <summary>
    /// A faint 20px halo (alpha 30) behind a solid 10px dot, both centred on x,y.
    /// </summary>
    public static void Dot(Graphics g,int x,int y,Color c){using(SolidBrush soft=new SolidBrush(Color.FromArgb(30,c)))using(SolidBrush dot=new SolidBrush(c)){g.FillEllipse(soft,x-10,y-10,20,20);g.FillEllipse(dot,x-5,y-5,10,10);}}
    /// <summary>
    /// 3725 gives "01:02:05". Hours do not wrap at a day, so 90000 gives "25:00:00".
    /// </summary>
    public static string Time(long seconds){return seconds >= 0 ? (seconds/3600).ToString("00")+":"+(seconds/60%60).ToString("00")+":"+(seconds%60).ToString("00") : "—";}
    /// <summary>
    /// Integer division truncates: 0 or 1 gives "just now", 59 gives "59 s ago", 125 gives "2 min
    /// ago" and 7300 gives "2 h ago".
    /// </summary>
    public static string Age(long s){return s < 0 ? "—" : s <= 1 ? Lang.T("только что","just now") : s < 60 ? s+Lang.T(" с назад"," s ago") : s < 3600 ? (s/60)+Lang.T(" мин назад"," min ago") : (s/3600)+Lang.T(" ч назад"," h ago");}
    /// <summary>
    /// 12345 mV gives "12.345 V", using the decimal separator of Lang.Culture.
    /// </summary>
    public static string Volts(long mv){return mv>=0?(mv/1000.0).ToString("0.000",Lang.Culture)+Lang.T(" В"," V"):"—";}
    /// <summary>
    /// Thresholds are 1024 and 1048576 bytes, so 1536 gives "1.5 KB" and 5242880 gives "5.00 MB".
    /// Larger sizes stay in MB.
    /// </summary>
    public static string SizeText(double size){return size<0?"—":size<1024?size.ToString("0",Lang.Culture)+Lang.T(" Б"," B"):size<1048576?(size/1024).ToString("0.0",Lang.Culture)+Lang.T(" КБ"," KB"):(size/1048576).ToString("0.00",Lang.Culture)+Lang.T(" МБ"," MB");}
    public static void Battery(Graphics g,int x,int y,Color color){using(Pen p=new Pen(color,1.8f)){g.DrawRectangle(p,x,y,22,12);g.DrawLine(p,x+25,y+3,x+25,y+9);g.DrawLine(p,x+4,y+6,x+9,y+6);g.DrawLine(p,x+13,y+6,x+18,y+6);g.DrawLine(p,x+15.5f,y+3.5f,x+15.5f,y+8.5f);}}
    /// <summary>
    /// With no reading, the hint shows only the paused or no-readings state. Otherwise a reading
    /// younger than 5 seconds is labelled fresh and an older one stale, followed by its age.
    /// </summary>
    public static string BatteryHint(long mv,long age,bool paused){return mv<0||age<0?(paused?Lang.T("Опрос на паузе","Polling paused"):Lang.T("Нет измерений","No readings")):paused?Lang.T("Пауза · ","Paused · ")+Dm.Age(age):(age<5?Lang.T("Замер · ","Reading · "):Lang.T("Устарело · ","Stale · "))+Dm.Age(age);}
    /// <summary>
    /// A value counts only when a voltage, an age and a live link are all present. It is
    /// highlighted yellow only while younger than 5 s. The hint turns yellow when stale or paused,
    /// and the offline text replaces it whenever the link is not live.
    /// </summary>
    public static void VoltPanel(Graphics g,int x,int y,int w,int h,long mv,long age,bool live,bool paused){bool good=mv>=0&&age>=0&&live;bool stale=good&&age>=5;Box(g,x,y,w,h,Ink,Ink,10);T(g,Lang.T("Напряжение АКБ","Battery voltage"),x+15,y+8,w-52,22,14,Pale,true);Battery(g,x+w-45,y+14,good&&!stale?Yellow:Pale);T(g,good?Volts(mv):Lang.T("—  В","—  V"),x+13,y+29,w-18,43,30,good&&!stale?Yellow:White,true);T(g,live?BatteryHint(mv,age,paused):Lang.T("Нет соединения","Offline"),x+15,y+h-31,w-23,22,13,stale||paused?Yellow:Pale);}
}
