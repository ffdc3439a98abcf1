using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stubs;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// ConexaoUSB keeps its device, reply and notifier in static fields, so tests run one at a time, and
// the one that calls ReleaseInterface, which disables the shared notifier, runs last.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("USBShared.Tests.ReleaseInterfacePorUltimo", "USBShared.Tests")]

namespace USBShared.Tests
{
    public class ReleaseInterfacePorUltimo : ITestCaseOrderer
    {
        /// <summary>
        /// OrderBy on a bool puts false before true and is stable, so the other tests keep their
        /// order.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(c => c.TestMethod.Method.Name.Contains("ReleaseInterface"));
    }

    public class ConexaoUSBTests
    {
        /// <summary>
        /// A BlockingCollection lets a test wait for an event raised on the notifier's thread.
        /// </summary>
        readonly BlockingCollection<TipoEvento> eventos = new BlockingCollection<TipoEvento>();
        readonly ConcurrentQueue<string> logs = new ConcurrentQueue<string>();
        readonly ConexaoUSB conexao;

        public ConexaoUSBTests()
        {
            conexao = new ConexaoUSB(eventos.Add, logs.Enqueue, bilhete => { });
        }

        /// <summary>
        /// Returns null when nothing arrives in time, 15 seconds by default, so a missing event
        /// fails an assert instead of hanging.
        /// </summary>
        TipoEvento? ProximoEvento(int milissegundos = 15000) => eventos.TryTake(out var evento, milissegundos) ? evento : null;

        /// <summary>
        /// Plugs the PABX in and waits until this instance reports it, so the notifier's firmware
        /// request and its log lines are done before the test sends.
        /// </summary>
        Pabx Conecta()
        {
            var pabx = new Pabx();
            var evento = ProximoEvento();
            while (evento == TipoEvento.DESCONECTADO) evento = ProximoEvento(); // a removal left by the test before
            Assert.Equal(TipoEvento.CONECTADO, evento);
            logs.Clear();
            return pabx;
        }

        [Fact]
        public void LibUsbDotNetVemDoRecursoEmbutido()
        {
            // Called first so LibUsbDotNet is loaded before the search; Single throws unless
            // exactly one assembly matches.
            ConexaoUSB.DispositivoConectado();
            var libUsbDotNet = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "LibUsbDotNet");
            // An assembly loaded from bytes has an empty Location, and no LibUsbDotNet.dll sits
            // beside the tests.
            Assert.Equal("", libUsbDotNet.Location);
            Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "LibUsbDotNet.dll")));
        }

        [Fact]
        public void SemDispositivoNadaResponde()
        {
            // No Pabx is plugged, so the empty reply and empty log show nothing was sent.
            Assert.False(ConexaoUSB.DispositivoConectado());
            Assert.Equal("", conexao.EnviaComando("GET /informacoes/firmware HTTP/1.1\r\n\r\n"));
            Assert.Empty(logs);
        }

        [Fact]
        public void EnviaComandoDevolveResposta()
        {
            using var pabx = Conecta();
            var resposta = conexao.EnviaComando("GET /informacoes/versao HTTP/1.1\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 200 OK", resposta);
            Assert.EndsWith("GET /informacoes/versao", resposta);
            Assert.Equal(new[] { "Comando: GET /informacoes/versao HTTP/1.1\r\n\r\n", "Resposta: " + resposta }, logs);
        }

        [Fact]
        public void EnviaComandoTentaTresVezesSemOkENaoEnviaComandoVazio()
        {
            using var pabx = Conecta();
            // "ola" is no HTTP request line, so every try gets 400; the three identical log lines
            // count the attempts.
            Assert.StartsWith("HTTP/1.1 400 Bad Request", conexao.EnviaComando("ola"));
            Assert.Equal(3, logs.Count(l => l == "Comando: ola"));
            logs.Clear();
            Assert.Equal("Comando vazio.", conexao.EnviaComando(""));
            Assert.Empty(logs);
        }

        [Fact]
        public void DispositivoConectadoComPabx()
        {
            using var pabx = Conecta();
            Assert.True(ConexaoUSB.DispositivoConectado());
        }

        [Fact]
        public void PlugueERemocaoAteReleaseInterface()
        {
            var pabx = Conecta();
            // The next event must still be the PABX's removal, so the plug and removal of a device
            // with other IDs must raise no event.
            new Pabx(0x1234, 0x5678).Dispose();
            pabx.Dispose();
            Assert.Equal(TipoEvento.DESCONECTADO, ProximoEvento());

            var outra = new BlockingCollection<TipoEvento>();
            // After release, a new plug must reach neither this instance's queue nor a second
            // instance's within two seconds.
            new ConexaoUSB(outra.Add, log => { }, bilhete => { });
            conexao.ReleaseInterface();
            new Pabx().Dispose();
            Assert.Null(ProximoEvento(2000));
            Assert.Empty(outra);
        }
    }
}
