/*
 * Borderless, topmost form that hosts the shared browser control from BrowserManager as a popup
 * over another window. Construction reads size percentages from configuration. Show(IntPtr)
 * measures the parent window and places the form along the bottom of that monitor's working area,
 * then OnShown forces native focus onto it. A global Shift+F2 hook requests a close. Closing only
 * hides the form and notifies PopupCoordinator, unless ForceClose was called first.
 */
using Gma.System.MouseKeyHook;
using Zalnomex.VentaSmart.Configuration;
using Zalnomex.VentaSmart.Helpers;
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NLog;

namespace Zalnomex.VentaSmart.Components;

internal class BrowserForm : Form
{
    public const string Title = "Zalnomex::VentaSmart::Recomendaciones";

    private readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// System-wide keyboard hook, created in Load or in each Show, and unsubscribed and disposed on
    /// closing.
    /// </summary>
    private IKeyboardMouseEvents? _globalHook;
    private bool _forceClose;
    private bool _showWithAnimation = true;
    /// <summary>
    /// Fractions of the parent's client height and width used for the popup size; 1 means full
    /// size.
    /// </summary>
    private decimal _sizePopupRelative = decimal.One;
    private decimal _sizePopupHorizontalRelative = decimal.One;

    public BrowserForm()
    {
        InitializeComponent();
        
    }

    /// <summary>
    /// Percentages default to 60 vertical and 100 horizontal. For one specific configured ERP
    /// value, the primary screen width picks keyed variants: width 1366 reads the _1280 keys, and
    /// widths under 800 keep the general values. A missing variant falls back to 60/100, not to the
    /// general values. A value of 60 becomes 0.60. Animation is turned off before any Show runs.
    /// </summary>
    private void InitializeComponent()
    {

        Text = Title;

        Width = 0;
        Height = 0;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        KeyPreview = true;

        FormClosed += BrowserForm_FormClosed;
        Load += BrowserForm_Load;

        _showWithAnimation = false;
        var sizePopupPercentage = int.TryParse(ConfigurationManager.GetValue("Application:PopupSizePercentage"), out int val) ? val : 60;
        var sizePopupHorizontalPercentage = int.TryParse(ConfigurationManager.GetValue("Application:PopupHorizontalPercentage"), out int val2) ? val2 : 100;

        if (ConfigurationManager.GetValue("Application:ERP") == "farmatic")
        {
            var scr = Screen.PrimaryScreen;
            var width = scr.Bounds.Width;

            string type = width switch
            {
                >= 1920 => "1920",
                >= 1280 => "1280",
                >= 1024 => "1024",
                >= 800 => "800",
                _ => string.Empty
            };
            if (type != string.Empty)
            {
                sizePopupPercentage = int.TryParse(ConfigurationManager.GetValue($"Application:PopupSizePercentage_{type}"), out int val3) ? val3 : 60;
                sizePopupHorizontalPercentage = int.TryParse(ConfigurationManager.GetValue($"Application:PopupHorizontalPercentage_{type}"), out int val4) ? val4 : 100;
            }
        }
        _sizePopupRelative = new decimal(sizePopupPercentage) / new decimal(100);
        _sizePopupHorizontalRelative = new decimal(sizePopupHorizontalPercentage) / new decimal(100);
        _logger.Debug($"BrowserForm::sizePopupRelative={_sizePopupRelative}, sizePopupHorizontalRelative={_sizePopupHorizontalRelative}");
        var browser = BrowserManager.Instance.Browser;
        Controls.Add(browser);
    }

    /// <summary>
    /// A failed browser core initialization is logged and swallowed so the hook setup still runs. A
    /// hook is only created here if Show has not already made one.
    /// </summary>
    private async void BrowserForm_Load(object? sender, EventArgs e)
    {
        _logger.Debug($"{Text}::Load");
        try
        {
            await BrowserManager.Instance.EnsureCoreWebView2InitializedAsync();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error inicializando WebView2 CoreWebView2 en BrowserForm_Load");
        }

        if (_globalHook == null)
        {
            _globalHook = Hook.GlobalEvents();
            _globalHook.KeyDown += GlobalHook_KeyDown;
        }

        if (_showWithAnimation)
        {
            ShowAnimation();
        }
    }

    /// <summary>
    /// Fires for keystrokes in any application. On Shift+F2 it finds this form by its title and
    /// sends WM_CLOSE, which passes through OnFormClosing and so only hides the form unless
    /// ForceClose was used. The key press is suppressed only when the window was found.
    /// </summary>
    private void GlobalHook_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Shift && e.KeyCode == Keys.F2)
        {
            IntPtr hwnd = Win32.FindWindow(null, Title);
            if (hwnd != IntPtr.Zero)
            {
                e.SuppressKeyPress = true;
                Win32.SendMessage(hwnd, Win32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); // https://learn.microsoft.com/es-es/windows/win32/winmsg/wm-close
                _logger.Trace($"({hwnd}){Title} close por MAYUS+F2");
            }
        }    
    }
    /// <summary>
    /// Reached only when OnFormClosing lets the close through, which needs ForceClose.
    /// </summary>
    private void BrowserForm_FormClosed(object? sender, FormClosedEventArgs e)
    {
        _logger.Debug($"BrowserForm_FormClosed");
        if (_globalHook != null)
        {
            _globalHook.KeyDown -= GlobalHook_KeyDown;
            _globalHook.Dispose();
        }
        PopupCoordinator.CerrarPopup();
    }

    /// <summary>
    /// Every close request unhooks the keyboard. It returns the foreground to PopupCoordinator's
    /// main window when that handle is nonzero, and marks the popup closed. Without _forceClose the
    /// close is cancelled and the form is hidden, so the shared browser control survives for the
    /// next Show.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _logger.Debug($"BrowserForm_FormClosing");

        if (_globalHook != null)
        {
            _globalHook.KeyDown -= GlobalHook_KeyDown;
            _globalHook.Dispose();
        }
        IntPtr hwnd = PopupCoordinator.GetHWindowMain();
        if (hwnd != IntPtr.Zero)
        {
            _logger.Trace($"({hwnd}) setting to foreground");
            Win32.SetForegroundWindow(hwnd);
        }
        // cerrar
        PopupCoordinator.CerrarPopup();
        if (!_forceClose)
        {
            e.Cancel = true;
            Hide();
        }
    }
    /// <summary>
    /// The flag must be set before Close so OnFormClosing lets the close proceed.
    /// </summary>
    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    //-----------Visualización---------
    public void Show(IntPtr parentWindowHandle)
    {
        // Each Show subscribes a fresh hook, matching the disposal on every close. If either Win32
        // measurement fails, the form falls back to 800x600 centered on screen.
        _globalHook = Hook.GlobalEvents();
        _globalHook.KeyDown += GlobalHook_KeyDown;
        _logger.Debug($"BrowserForm::Show parentHandle={parentWindowHandle}");
        this._parentWindowHandle = parentWindowHandle;
        if (!TryGetPopupCoord(_parentWindowHandle, out RECT rect, out Point point))
        {
            _logger.Debug($"TryGetPopupCoord FALLÓ (handle={_parentWindowHandle}), se usan valores por defecto CenterScreen.");
            SetupShowDefault();
        }
        else
        {
            _logger.Debug($"TryGetPopupCoord OK → popup w={rect.Right - rect.Left}, h={rect.Bottom - rect.Top}, pos=({point.X},{point.Y})");
            SetupShowPopupIncrusted(rect, point);
        }
        base.Show();
        Activate();
        if (Focus())
        {
            _logger.Debug("BrowserForm::Show::Focus");
        }
        else
        {
            _logger.Debug("BrowserForm::Show::NoFocus");
            WinUI.SetWindowFocusByTitle(Title);
        }
    }

    /// <summary>
    /// Focus goes to the browser control first. TopMost is then dropped while the form is raised
    /// and activated, and restored at the end.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        if (BrowserManager.Instance.Browser.Focus())
        {
            _logger.Info("BrowserForm::OnShown::Focus");
        }
        else
        {
            _logger.Info("BrowserForm::OnShown::NoFocus");
        }
        _logger.Debug($"BrowserForm::OnShown");
        bool originalTopMost = TopMost;

        // 1. Bajamos momentáneamente el flag para no bloquear a otros
        this.TopMost = false;

        // 2. Traemos a frente
        this.BringToFront();
        this.Activate();
        this.Focus();

        // 3. Robamos el foco nativo para que el navegador embebido acepte clicks, teclado y el scroll
        IntPtr hwnd = WinUI.GetWindowHandleByTitle(Title);
        Win32.SetForegroundWindow(hwnd);

        // 1. Creamos el LPARAM apuntando a las coordenadas relativas (10,10) del Popup
        IntPtr clientXY = (IntPtr)(10 | (10 << 16));

        // 2. Simulamos el clic (Down y Up)
        Win32.SendMessage(hwnd, Win32.WM_LBUTTONDOWN, IntPtr.Zero, clientXY);
        // The LPARAM packs x in the low word and y in the high word: 10 | (10 << 16) = 655370, the
        // client point (10,10). Down and up are sent synchronously, in that order.
        Win32.SendMessage(hwnd, Win32.WM_LBUTTONUP, IntPtr.Zero, clientXY);

        Win32.SetFocus(hwnd);

        // 4. Restauramos el estado original
        this.TopMost = originalTopMost;
    }

    /// <summary>
    /// Sequential layout of four ints matches the Win32 RECT filled by the user32 imports.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    #region aux methods
    private IntPtr _parentWindowHandle = IntPtr.Zero;
    private System.Windows.Forms.Timer? _showAnimationTimer;
    /// <summary>
    /// Final height the form reaches; the animation grows toward it.
    /// </summary>
    private int _targetHeight;

    const uint SWP_NOSIZE = 0x0001;
    const uint SWP_NOMOVE = 0x0002;
    const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// Size is the parent's client size times the fractions, truncated to int. Example: a 1000x800
    /// client with fractions 1.0 and 0.6 gives 1000x480. With window left 100 and right 1016, x =
    /// 100 + (1016 - 1000) / 2 = 108. With working-area bottom 1040, y = 1040 - 480 = 560.
    /// </summary>
    private bool TryGetPopupCoord(IntPtr hwnd,out RECT rect, out Point point)
    {
        rect = new RECT();
        point = new Point();

        if (!GetWindowRect(hwnd, out var windowRect) ||
            !GetClientRect(hwnd, out var clientRect))
        {
            _logger.Debug($"TryGetPopupCoord: GetWindowRect o GetClientRect falló para hwnd={hwnd}");
            return false;
        }

        int heightClient = clientRect.Bottom - clientRect.Top;

        int pWidth = (int)((clientRect.Right - clientRect.Left) * _sizePopupHorizontalRelative);
        int pHeight = (int)(heightClient * _sizePopupRelative);

        rect = new RECT
        {
            Left = 0,
            Top = 0,
            Right = pWidth,
            Bottom = pHeight
        };

        int mainLeft = windowRect.Left;

        // The popup is centered only at exactly full width; narrower popups align with the
        // window's left edge.
        if (_sizePopupHorizontalRelative == 1)
        {
            mainLeft += (windowRect.Right - windowRect.Left - pWidth) / 2;
        }

        // The vertical position ignores where the parent sits: the popup's bottom rests on the
        // working area of the parent's monitor.
        var wa = Screen.FromHandle(hwnd).WorkingArea;
        int pY = wa.Bottom - pHeight;

        point = new Point(mainLeft, pY);

        _logger.Debug($"Rect Popup: l={rect.Left}, t={rect.Top}, r={rect.Right}, b={rect.Bottom}");
        _logger.Debug($"Rect Wind: l={windowRect.Left}, t={windowRect.Top}, r={windowRect.Right}, b={windowRect.Bottom}");
        _logger.Debug($"Rect Client: l={clientRect.Left}, t={clientRect.Top}, r={clientRect.Right}, b={clientRect.Bottom}");

        _logger.Debug($"WorkingArea: bottom={Screen.FromHandle(hwnd).WorkingArea.Bottom}, pHeight={rect.Bottom - rect.Top}");
        _logger.Debug($"Final Position: x={point.X}, y={point.Y}, w={rect.Right - rect.Left}, h={rect.Bottom - rect.Top}");

        return true;
    }

    private void SetupShowDefault()
    {
        Width = 800;
        Height = 600;
        StartPosition = FormStartPosition.CenterScreen;
        _targetHeight = Height;
        _showWithAnimation = false;
    }
    /// <summary>
    /// With animation on, the form starts at height 0 and shifted down by its full height, so it
    /// can grow upward.
    /// </summary>
    private void SetupShowPopupIncrusted(RECT rect, Point point)
    {
        FormBorderStyle = FormBorderStyle.None;
        Width = rect.Right - rect.Left;
        Height = rect.Bottom - rect.Top;
        StartPosition = FormStartPosition.Manual;
        Location = point;
        _targetHeight = Height;
        if (_showWithAnimation)
        {
            SetupShowAnimation();
            Height = 0;
        }
    }
    /// <summary>
    /// The timer ticks every 5 ms and is started only by ShowAnimation.
    /// </summary>
    private void SetupShowAnimation()
    {
        Location = new Point(Location.X, Location.Y + _targetHeight);
        _showAnimationTimer = new()
        {
            Interval = 5
        };
        _showAnimationTimer.Tick += ShowAnimationTimer_Tick;
    }

    private void ShowAnimation()
    {
        _showAnimationTimer.Start();
    }
    const int AW_SLIDE = 0x00040000;
    const int AW_VER_NEGATIVE = 0x00000008; // Hacia arriba 
    const int AW_ACTIVATE = 0x00020000;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool AnimateWindow(IntPtr hWnd, int dwTime, int dwFlags);
    static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

    /// <summary>
    /// Each tick raises the top by 20 px and adds 20 px of height, clamped to the target. A 480 px
    /// target takes 24 growing ticks, and the next tick stops the timer.
    /// </summary>
    private void ShowAnimationTimer_Tick(object? s, EventArgs ev)
    {
        if (Height >= _targetHeight)
        {
            _showAnimationTimer.Stop();
            return;
        }

        Location = new Point(Left, Location.Y - 20);
        Height = Height + 20 < _targetHeight ? Height + 20 : _targetHeight;
    }

    #endregion


}
