/*
 * Integration tests that start the bridge as an external process on a free loopback port and check
 * its HTTP answers against the files in stubs/. A window is written as the file TfrmPrincipal, one
 * tab-separated control and text per line, and each serial port is a file named after it. The
 * tests either pre-write that window or ask the bridge to open the emulator. Each test starts its
 * bridges through Iniciar, which blocks until the port accepts connections. Dispose kills every
 * bridge started and removes the window file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Empires.Balanca.Tests
{
    // Each test starts the bridge as the README starts it here, stubs/run <port>. They share stubs/'s files,
    // so they stay in one class, which xunit runs one test at a time.
    public class PonteTests : IDisposable
    {
        static readonly string stubs = AcharStubs();
        static readonly string janela = Path.Combine(stubs, "TfrmPrincipal");
        readonly List<Process> pontes = new List<Process>();
        readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false });
        /// <summary>
        /// Instance field, so each test instance picks its own port once, before any bridge starts.
        /// </summary>
        readonly int porta = PortaLivre();

        public PonteTests()
        {
            // Removes a window left by an earlier test; File.Delete does not throw when the file
            // is absent.
            File.Delete(janela);
        }

        public void Dispose()
        {
            foreach (var ponte in pontes) {
                // Killing the whole tree also ends any emulator the bridge launched, not just the
                // run script.
                ponte.Kill(entireProcessTree: true);
                ponte.WaitForExit(10000);
            }
            File.Delete(janela);
            http.Dispose();
        }

        [Fact]
        public async Task Inicio_NomeiaAPorta_EAvisaQuandoEstaOcupada()
        {
            Assert.Equal("{\"bridge\":\"iniciada\",\"httpPort\":" + porta + "}", await Iniciar("{\"bridge\""));
            // The second bridge is given the same port while the first still holds it, so the
            // expected line is the warning, not the start line.
            Assert.StartsWith("{\"avisoHttp\":\"", await Iniciar("{\"avisoHttp\""));
        }

        [Fact]
        public async Task Leitura_TrazOPesoEAPortaDaJanelaDoEmulador()
        {
            AbrirJanela("3,210", "COM7");
            await Iniciar("{\"bridge\"");
            // Polls until the reading shows the window's value; "3,210" in the TEdit must come
            // back as the number 3.210.
            await Esperar(async () => (await Get("/")).Contains("\"peso\":3.210"), "a leitura do TEdit");
            string leitura = await Get("/qualquer");
            Assert.Contains("\"texto\":\"3,210\"", leitura);
            Assert.Contains("\"porta\":\"COM7\"", leitura);
            Assert.Contains("\"online\":true", leitura);
        }

        [Fact]
        public async Task DefinirPeso_PoeOValorNoTEdit_EEnviaPelaPorta()
        {
            string com3 = Path.Combine(stubs, "COM3");
            // Deleting the port file first means its last line can only come from this test's
            // send.
            File.Delete(com3);
            AbrirJanela("0,000", "COM3");
            await Iniciar("{\"bridge\"");

            Assert.Equal("{\"ok\":true,\"peso\":8.500,\"texto\":\"8,500\"}", await Get("/peso?valor=8,5"));
            Assert.Contains("TEdit\t8,500\n", File.ReadAllText(janela));
            Assert.Equal("8,500", File.ReadLines(com3).Last());

            var post = await http.PostAsync(Url("/definir-peso"), new StringContent("2.25"));
            Assert.Contains("\"peso\":2.250", await post.Content.ReadAsStringAsync());
            Assert.Contains("\"peso\":1.000", await Get("/set-peso?peso=1"));
            // With no valor, the test expects the weight to come back as 0.000.
            Assert.Contains("\"peso\":0.000", await Get("/peso"));
        }

        [Fact]
        public async Task AbrirEFechar_IniciamEEncerramOEmulador()
        {
            await Iniciar("{\"bridge\"");
            await Get("/abrir");
            await Esperar(async () => File.Exists(janela) && (await Get("/")).Contains("\"porta\":\"COM3\""), "o emulador aberto");

            await Get("/fechar");
            Assert.False(File.Exists(janela));
            await Esperar(() => Task.FromResult(Process.GetProcessesByName("EmuladorBalanca").Length == 0), "o fim do processo");
            string leitura = await Get("/");
            Assert.Contains("\"online\":false", leitura);
            Assert.Contains("\"status\":\"fechado\"", leitura);
        }

        [Fact]
        public async Task Cors_EmTodaResposta_E204AoOptions()
        {
            await Iniciar("{\"bridge\"");
            var options = await http.SendAsync(new HttpRequestMessage(HttpMethod.Options, Url("/peso")));
            Assert.Equal(HttpStatusCode.NoContent, options.StatusCode);
            Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("*", (await http.GetAsync(Url("/"))).Headers.GetValues("Access-Control-Allow-Origin").Single());
        }

        // Starts a bridge on this test's port and answers the first line of its output that starts with `inicio`.
        async Task<string> Iniciar(string inicio)
        {
            var ponte = Process.Start(new ProcessStartInfo(Path.Combine(stubs, "run"), porta.ToString()) { RedirectStandardOutput = true });
            pontes.Add(ponte);
            string linha;
            do {
                // Each line gets up to three minutes; a timeout throws, and end of output gives
                // null, which becomes the exception naming the awaited prefix.
                linha = await ponte.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromMinutes(3))
                    ?? throw new Exception("a ponte terminou sem escrever " + inicio);
            } while (!linha.StartsWith(inicio));
            // The start line alone is not enough, so this also waits until something accepts TCP
            // on the port.
            await Esperar(Serve, "a ponte servindo");
            return linha;
        }

        async Task<bool> Serve()
        {
            try {
                // A completed connect counts as serving; refusal surfaces as SocketException and
                // means not yet.
                using (var cliente = new TcpClient()) await cliente.ConnectAsync("127.0.0.1", porta);
                return true;
            } catch (SocketException) {
                return false;
            }
        }

        static void AbrirJanela(string peso, string portaSerial)
        {
            File.WriteAllText(janela, "TEdit\t" + peso + "\nTComboBox\t" + portaSerial + "\nTButton\tEnviar\n");
        }

        string Url(string caminho) => "http://127.0.0.1:" + porta + caminho;

        Task<string> Get(string caminho) => http.GetStringAsync(Url(caminho));

        static async Task Esperar(Func<Task<bool>> condicao, string oQue)
        {
            var prazo = DateTime.Now.AddSeconds(10);
            while (!await condicao() && DateTime.Now < prazo) await Task.Delay(100);
            // The condition is evaluated once more so a timeout fails with a message naming what
            // was awaited.
            Assert.True(await condicao(), "esperando " + oQue);
        }

        static int PortaLivre()
        {
            // Port 0 makes the system pick a free port; stopping the listener releases it for the
            // bridge to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int porta = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return porta;
        }

        static string AcharStubs()
        {
            var pasta = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(pasta.FullName, "stubs", "run"))) pasta = pasta.Parent;
            return Path.Combine(pasta.FullName, "stubs");
        }
    }
}
