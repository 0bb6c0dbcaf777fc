/*
 * Shares one in-process server across every test class in the "Servidor" collection, and the tests
 * reach it through Proxy.
 */
using System;
using Prefeituras;
using Xunit;

namespace NFSeGarlerex.Tests
{
    /// <summary>The municipal services' stand-in (stubs/Prefeituras), started in-process on a free port.</summary>
    public class ServidorFixture : IDisposable
    {
        public Servidor Servidor { get; private set; }
        public string Proxy { get { return Servidor.Proxy; } }

        public ServidorFixture()
        {
            // Port 0 makes the server choose a free port.
            Servidor = new Servidor(0);
        }

        public void Dispose()
        {
            Servidor.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates the fixture once for the whole collection and disposes it after the
    /// collection's last test.
    /// </summary>
    [CollectionDefinition("Servidor")]
    public class ServidorCollection : ICollectionFixture<ServidorFixture> { }
}
