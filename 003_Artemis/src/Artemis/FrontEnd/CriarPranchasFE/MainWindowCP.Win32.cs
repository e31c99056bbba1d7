using System.Runtime.InteropServices;

namespace Artemis.FrontEnd.CriarPranchasFE
{
	// as chamadas do Windows que a janela solta usa para prender e soltar a entrada do Revit
	public partial class MainWindowCP
	{
		[DllImport("user32.dll")] static extern bool IsWindow(nint hWnd);
		[DllImport("user32.dll")] static extern bool IsWindowVisible(nint hWnd);
		[DllImport("user32.dll")] static extern bool IsWindowEnabled(nint hWnd);
		[DllImport("user32.dll")] static extern bool EnableWindow(nint hWnd, bool bEnable);
		[DllImport("user32.dll")] static extern nint GetForegroundWindow();
		[DllImport("user32.dll")] static extern nint GetActiveWindow();
		[DllImport("user32.dll")] static extern nint SetFocus(nint hWnd);
		[DllImport("user32.dll")] static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);
		[DllImport("user32.dll")] static extern bool EnumThreadWindows(uint dwThreadId, JanelaDaThread lpfn, nint lParam);
		[DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
		[DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
		[DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
		[DllImport("kernel32.dll")] static extern uint GetCurrentProcessId();
	}
}
