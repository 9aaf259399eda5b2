/*
 * Checks the session lifecycle. An entry point works while the company is open, and pDisposeAPI
 * can be called twice without error. After disposal, later calls throw a NullReferenceException.
 * When CFGEmpresa is empty, pInitAPI returns false with a message that starts "Abrir empresa : ".
 */
using MSSDatabase;
using Xunit;

namespace SolsaVio.Tests
{
    public class SessaoTests : Ambiente
    {
        [Fact]
        public void pInitAPI_AbreAEmpresaDosParametrosEpDisposeAPIFecha()
        {
            Erp.Base.Clientes.Actualiza(new BasBE100.BasBECliente { Cliente = "C1" });
            Assert.True(cPrimavera.pLocaisEntrega(Linha("LCE", "LCECOD=C1", "LCELCE=CASA1"), drVendedor, null, sVersao, out string sMsg), sMsg);
            Assert.True(Erp.Base.MoradasAlternativas.Existe("C", "C1", "CASA1"));

            cPrimavera.pDisposeAPI();
            cPrimavera.pDisposeAPI();
            Assert.Throws<System.NullReferenceException>(() => cPrimavera.pLocaisEntrega(Linha("LCE", "LCECOD=C1", "LCELCE=CASA2"), drVendedor, null, sVersao, out sMsg));
        }

        [Fact]
        public void pInitAPI_SemEmpresaFalhaAoAbrir()
        {
            Parametro("CFGEmpresa", "");
            Assert.False(cPrimavera.pInitAPI(out string sMsg));
            Assert.StartsWith("Abrir empresa : ", sMsg);
        }
    }
}
