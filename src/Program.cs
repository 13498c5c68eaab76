/*
 * Runs a local bridge between a desktop scale window and HTTP clients. A background reader thread
 * repeatedly finds the window of class TfrmPrincipal, reads its first non-blank TEdit as the
 * weight and its first non-blank TComboBox as the port, and rebuilds a cached JSON snapshot. A
 * second background thread serves HTTP on loopback: route paths open or focus the window's
 * program, close it, or push a weight into it, and any other path returns the cached snapshot.
 * Both threads write the shared static fields ultimoPeso and currentJson, and Main's sleep loop is
 * what keeps the process alive.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Globalization;

namespace Empires.Balanca
{
    class Program
    {
        /// <summary>
        /// Last successfully parsed weight, shared by the reader thread and HTTP handlers; a failed
        /// parse leaves the previous value in place.
        /// </summary>
        private static double ultimoPeso = 0.0;
        /// <summary>
        /// Snapshot returned for unmatched paths; each update replaces the whole string, and this
        /// initial value is served until a weight is read or set.
        /// </summary>
        private static string currentJson = "{\"online\":true,\"peso\":0.000,\"texto\":\"0,000\",\"porta\":\"COM3\",\"status\":\"ok\",\"estavel\":true,\"ts\":0}";

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        static extern bool EnumChildWindows(IntPtr hWnd, EnumChildProc lpEnumFunc, IntPtr lParam);

        /// <summary>
        /// Callback for EnumChildWindows; returning true continues the walk over all child windows.
        /// </summary>
        delegate bool EnumChildProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// Three SendMessage overloads: a StringBuilder buffer for reading text back, a string for
        /// sending text, and plain ints for messages without a pointer payload.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, StringBuilder lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, string lParam);

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        const uint WM_GETTEXT = 0x000D;
        const uint WM_SETTEXT = 0x000C;
        const uint BM_CLICK = 0x00F5;
        const int SW_RESTORE = 9;

        /// <summary>
        /// Port defaults to 3004; a first argument that is not an integer is ignored, so "abc"
        /// still gives 3004.
        /// </summary>
        static void Main(string[] args)
        {
            int httpPort = 3004;
            if (args.Length > 0 && int.TryParse(args[0], out int porta)) httpPort = porta;

            // Thread de leitura Win32 em background constante
            Thread readerThread = new Thread(ReaderLoop);
            // Background threads do not keep the process alive on their own, which is why Main
            // loops forever below.
            readerThread.IsBackground = true;
            readerThread.Start();

            // Thread de servidor HTTP
            Thread httpThread = new Thread(() => HttpLoop(httpPort));
            httpThread.IsBackground = true;
            httpThread.Start();

            Console.WriteLine("{\"bridge\":\"iniciada\",\"httpPort\":" + httpPort + "}");

            // Loop principal do processo (mantém vivo)
            while (true)
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Returns the first candidate path that exists; when none exists it still returns the
        /// first, so callers must check File.Exists themselves.
        /// </summary>
        private static string ObterCaminhoEmulador()
        {
            string[] opcoes = {
                @"C:\Evdevel Software\Empires\EmuladorBalanca\EmuladorBalanca.exe",
                @"C:\Users\belsavex\OneDrive\Área de Trabalho\EmuladorBalanca\EmuladorBalanca\EmuladorBalanca.exe",
                @"C:\Users\belsavex\OneDrive\Área de Trabalho\EmuladorBalanca.exe"
            };
            foreach (var path in opcoes) {
                if (File.Exists(path)) return path;
            }
            return opcoes[0]; // fallback
        }

        /// <summary>
        /// Writes a weight into the window's first TEdit and clicks a TButton whose caption
        /// contains "Enviar" (any case). Returns true whenever the edit is found, even if no button
        /// was clicked; false if the window or edit is missing or a call throws.
        /// </summary>
        private static bool AplicarPesoNoDelphi(double peso)
        {
            try
            {
                IntPtr hWnd = FindWindow("TfrmPrincipal", null);
                if (hWnd == IntPtr.Zero) return false;

                // The window is restored and brought forward before its controls are written.
                ShowWindow(hWnd, SW_RESTORE);
                SetForegroundWindow(hWnd);

                // Three decimals with a comma separator, e.g. 12.5 becomes "12,500".
                string weightStr = peso.ToString("0.000", CultureInfo.InvariantCulture).Replace(".", ",");
                IntPtr editHwnd = IntPtr.Zero;
                IntPtr btnHwnd = IntPtr.Zero;

                // The callback fills the captured locals; it keeps returning true so the button
                // can still be found after the edit, and a later matching button replaces an
                // earlier one.
                EnumChildWindows(hWnd, delegate (IntPtr child, IntPtr lp) {
                    StringBuilder className = new StringBuilder(64);
                    GetClassName(child, className, 64);
                    StringBuilder text = new StringBuilder(64);
                    // WM_GETTEXT's wParam is the buffer size including the terminator, so at most
                    // 63 characters come back.
                    SendMessage(child, WM_GETTEXT, 64, text);

                    if (className.ToString() == "TEdit" && editHwnd == IntPtr.Zero) {
                        editHwnd = child;
                    } else if (className.ToString() == "TButton" && text.ToString().IndexOf("Enviar", StringComparison.OrdinalIgnoreCase) >= 0) {
                        btnHwnd = child;
                    }
                    return true;
                }, IntPtr.Zero);

                if (editHwnd != IntPtr.Zero) {
                    // The text is set before the click so the button acts on the new value.
                    SendMessage(editHwnd, WM_SETTEXT, 0, weightStr);
                    if (btnHwnd != IntPtr.Zero) {
                        SendMessage(btnHwnd, BM_CLICK, 0, 0);
                    }
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Focuses the existing window, or launches the executable through explorer.exe with a
        /// quoted path; true means a launch was requested, not that the window has appeared.
        /// </summary>
        private static bool AbrirOuFocarEmulador()
        {
            try
            {
                IntPtr hWnd = FindWindow("TfrmPrincipal", null);
                if (hWnd != IntPtr.Zero) {
                    ShowWindow(hWnd, SW_RESTORE);
                    SetForegroundWindow(hWnd);
                    return true;
                } else {
                    string exePath = ObterCaminhoEmulador();
                    if (File.Exists(exePath)) {
                        ProcessStartInfo psi = new ProcessStartInfo("explorer.exe", "\"" + exePath + "\"") { UseShellExecute = true };
                        Process.Start(psi)?.Dispose();
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Sends WM_CLOSE synchronously, then kills every process named EmuladorBalanca whether or
        /// not the close worked; each Process is disposed in finally and all errors are swallowed.
        /// </summary>
        private static void FecharEmulador()
        {
            try
            {
                IntPtr hWnd = FindWindow("TfrmPrincipal", null);
                if (hWnd != IntPtr.Zero) {
                    SendMessage(hWnd, 0x0010 /* WM_CLOSE */, 0, 0);
                }
                Process[] procs = Process.GetProcessesByName("EmuladorBalanca");
                foreach (var p in procs) {
                    try { p.Kill(); } catch { } finally { p.Dispose(); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Polls the window, sleeping 120 ms between passes; exceptions are swallowed so the loop
        /// never ends.
        /// </summary>
        private static void ReaderLoop()
        {
            while (true)
            {
                try
                {
                    IntPtr hWnd = FindWindow("TfrmPrincipal", null);
                    if (hWnd != IntPtr.Zero)
                    {
                        string weight = "";
                        string port = "";

                        EnumChildWindows(hWnd, delegate (IntPtr child, IntPtr lp) {
                            StringBuilder className = new StringBuilder(64);
                            GetClassName(child, className, 64);
                            string cls = className.ToString();
                            // A blank TEdit leaves weight empty, so the next TEdit in enumeration
                            // order is tried; the same holds for TComboBox and port.
                            if (cls == "TEdit" && string.IsNullOrEmpty(weight)) {
                                StringBuilder txt = new StringBuilder(64);
                                SendMessage(child, WM_GETTEXT, 64, txt);
                                weight = txt.ToString().Trim();
                            } else if (cls == "TComboBox" && string.IsNullOrEmpty(port)) {
                                StringBuilder txt = new StringBuilder(64);
                                SendMessage(child, WM_GETTEXT, 64, txt);
                                port = txt.ToString().Trim();
                            }
                            return true;
                        }, IntPtr.Zero);

                        // When no weight is read, currentJson is left as it was.
                        if (!string.IsNullOrEmpty(weight))
                        {
                            double val = 0.0;
                            string w = weight.Replace(",", ".");
                            // The comma becomes a dot, so "1,250" parses as 1.25; on failure
                            // ultimoPeso keeps its old value while texto still shows the raw text.
                            if (double.TryParse(w, NumberStyles.Any, CultureInfo.InvariantCulture, out val)) {
                                ultimoPeso = val;
                            }

                            // Milliseconds since the Unix epoch.
                            long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                            // Doubled braces are literal braces in the format string; the port
                            // falls back to "COM3" when the combo box is blank.
                            currentJson = string.Format(CultureInfo.InvariantCulture,
                                "{{\"online\":true,\"peso\":{0:F3},\"texto\":\"{1}\",\"porta\":\"{2}\",\"status\":\"ok\",\"estavel\":true,\"ts\":{3}}}",
                                ultimoPeso, EscapeJson(weight), EscapeJson(string.IsNullOrEmpty(port) ? "COM3" : port), ts);
                        }
                    }
                }
                catch { }
                Thread.Sleep(120);
            }
        }

        private static void HttpLoop(int port)
        {
            try
            {
                HttpListener listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Prefixes.Add("http://localhost:" + port + "/");
                listener.Start();

                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem((ctxObj) =>
                    {
                        HttpListenerContext ctx = (HttpListenerContext)ctxObj;
                        try
                        {
                            // CORS headers are added before any route, so preflight and normal
                            // responses both carry them.
                            ctx.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                            ctx.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                            ctx.Response.Headers.Add("Access-Control-Allow-Headers", "*");

                            // Preflight requests get 204 with no body.
                            if (ctx.Request.HttpMethod == "OPTIONS") {
                                ctx.Response.StatusCode = 204;
                                ctx.Response.Close();
                                return;
                            }

                            // Lowercased so "/Peso" matches the same route as "/peso".
                            string path = ctx.Request.Url.AbsolutePath.ToLowerInvariant();

                            // Rotas /abrir, /fechar, /peso
                            if (path == "/abrir" || path == "/iniciar" || path == "/focar") {
                                bool aberto = AbrirOuFocarEmulador();
                                ResponderJson(ctx, aberto ? "{\"ok\":true,\"mensagem\":\"Emulador aberto com sucesso\"}" : "{\"ok\":false,\"mensagem\":\"Não foi possível abrir o emulador\"}");
                                return;
                            }
                            else if (path == "/fechar" || path == "/parar" || path == "/encerrar") {
                                FecharEmulador();
                                ultimoPeso = 0.0;
                                // The offline snapshot lasts only until the reader next finds the
                                // window and reads a weight.
                                currentJson = "{\"online\":false,\"peso\":0.000,\"texto\":\"0,000\",\"porta\":\"\",\"status\":\"fechado\",\"estavel\":false}";
                                ResponderJson(ctx, "{\"ok\":true,\"mensagem\":\"Emulador encerrado com sucesso\"}");
                                return;
                            }
                            else if (path == "/peso" || path == "/set-peso" || path == "/definir-peso") {
                                // The value comes from query "valor", then "peso", then the raw
                                // POST body.
                                string valStr = ctx.Request.QueryString["valor"] ?? ctx.Request.QueryString["peso"];
                                if (string.IsNullOrEmpty(valStr) && ctx.Request.HttpMethod == "POST") {
                                    using (StreamReader sr = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding)) {
                                        valStr = sr.ReadToEnd().Trim();
                                    }
                                }
                                // With no value at all, the weight is set to zero.
                                if (string.IsNullOrEmpty(valStr)) valStr = "0.000";

                                double parsed = 0.0;
                                // "2,5" becomes "2.5" and parses as 2.5; an invalid value responds
                                // ok:false and leaves all state unchanged.
                                if (!double.TryParse(valStr.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)) {
                                    ResponderJson(ctx, "{\"ok\":false,\"mensagem\":\"Peso inválido\"}");
                                    return;
                                }
                                ultimoPeso = parsed;

                                // The result is ignored, so the snapshot and reply report success
                                // even when the window was not found.
                                AplicarPesoNoDelphi(parsed);

                                long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                                // Port is fixed to COM3 here, and texto uses the comma form, e.g.
                                // 2.5 gives "2,500".
                                currentJson = string.Format(CultureInfo.InvariantCulture,
                                    "{{\"online\":true,\"peso\":{0:F3},\"texto\":\"{1}\",\"porta\":\"COM3\",\"status\":\"ok\",\"estavel\":true,\"ts\":{2}}}",
                                    parsed, parsed.ToString("0.000", CultureInfo.InvariantCulture).Replace(".", ","), ts);

                                ResponderJson(ctx, string.Format(CultureInfo.InvariantCulture, "{{\"ok\":true,\"peso\":{0:F3},\"texto\":\"{1}\"}}", parsed, parsed.ToString("0.000", CultureInfo.InvariantCulture).Replace(".", ",")));
                                return;
                            }
                            else {
                                // Retornar a leitura atual
                                ResponderJson(ctx, currentJson);
                            }
                        }
                        catch {
                            // Any failure aborts the connection rather than sending an error body.
                            try { ctx.Response.Abort(); } catch { }
                        }
                    }, context);
                }
            }
            catch (Exception ex)
            {
                // The message is escaped so the printed line stays valid JSON.
                Console.WriteLine("{\"avisoHttp\":\"" + EscapeJson(ex.Message) + "\"}");
            }
        }

        /// <summary>
        /// Sets the length before writing the UTF-8 bytes; Close ends the response, so it is called
        /// exactly once per request.
        /// </summary>
        private static void ResponderJson(HttpListenerContext ctx, string json)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = buffer.Length;
            ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added before quotes are not doubled
        /// again; CR and LF are removed rather than escaped, and null gives an empty string.
        /// </summary>
        private static string EscapeJson(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "");
        }
    }
}
