/*
 * Drives pRecibo, the receipt entry point, and the treasury posting it can trigger. The setup has
 * two pending sale invoices, FA A/1 of 100 and A/2 of 50, plus cash, cheque and card movement
 * types, with CFGLancaTesouraria set to 1. Each test registers a current-account document type,
 * whose category and treasury link decide what pRecibo builds. It then sends header,
 * settled-document and payment rows. It checks the resulting settlement, transfer, title or
 * treasury document and the remaining pendings; after a failure it checks the message and that
 * nothing was kept.
 */
using System;
using System.Data;
using System.Linq;
using BasBE100;
using CctBE100;
using TesBE100;
using VndBE100;
using Xunit;

namespace SolsaVio.Tests
{
    public class RecibosTesourariaTests : Ambiente
    {
        /// <summary>
        /// Runs before each test. The 100 and 50 pendings add up to the default receipt value of
        /// 150. MCX 2024 is the bank quick-post document that the treasury parameters name, with
        /// CXS and ORD as the suggested cash and order accounts.
        /// </summary>
        public RecibosTesourariaTests()
        {
            Erp.Vendas.TabVendas.Actualiza(new VndBETabVenda { Documento = "FA" });
            Erp.PagamentosRecebimentos.Pendentes.Actualiza(Pendente(1, 100));
            Erp.PagamentosRecebimentos.Pendentes.Actualiza(Pendente(2, 50));
            Erp.Base.Series.Actualiza(new BasBESerie { Modulo = "B", TipoDocumento = "MCX", Serie = "2024", SeriePorDefeito = true, TipoLancamento = "000" });
            Erp.Tesouraria.Parametros.Actualiza(new TesBEParametros { LancRapidoBancosDocTes = "MCX", ContaCaixaSugestao = "CXS", ContaOrdemSugestao = "ORD" });
            Erp.Tesouraria.ContasBancarias.Actualiza(new TesBEContaBancaria { Conta = "CX" });
            Erp.Tesouraria.ContasBancarias.Actualiza(new TesBEContaBancaria { Conta = "BCO" });
            // All three are debit movements, and the 2 days of CHQ move a cheque's value date
            // forward.
            Erp.Tesouraria.TabBancos.Actualiza(new TesBETabBanco { Movim = "NUM", TipoMv = "D", Numerario = true });
            Erp.Tesouraria.TabBancos.Actualiza(new TesBETabBanco { Movim = "CHQ", TipoMv = "D", NumDias = 2, Cheque = true });
            Erp.Tesouraria.TabBancos.Actualiza(new TesBETabBanco { Movim = "CC", TipoMv = "D", CartaoCredito = true });
            Parametro("CFGLancaTesouraria", "1");
        }

        /// <summary>
        /// Builds installment 1 of FA A/iNumDoc in branch 000, module V, state PEN, with history ID
        /// "H" plus the number. RCL rows find it either by number or by that ID.
        /// </summary>
        private static CctBEPendente Pendente(int iNumDoc, double dValor)
        {
            return new CctBEPendente { Filial = "000", Modulo = "V", Tipodoc = "FA", Serie = "A", NumDocInt = iNumDoc, NumPrestacao = 1, Estado = "PEN", IDHistorico = "H" + iNumDoc, ValorPendente = dValor };
        }

        /// <summary>
        /// Registers sTipo with the given category and treasury link. In these tests, category 3
        /// gives a plain settlement, 5 gives a transfer and 6 gives a settlement with a title.
        /// </summary>
        private void TipoRecibo(string sCategoria, bool bLigaBNC, string sTipo = "RE")
        {
            Erp.PagamentosRecebimentos.TabCCorrentes.Actualiza(new CctBETabCCorrente { Documento = sTipo, TipoDocumento = sCategoria, LigaBNC = bLigaBNC, Estado = "PEN", TipoConta = "CCC" });
            TipoDocumento(sTipo);
        }

        /// <summary>
        /// Builds receipt RE A/sNumero for C1 worth 150. Later columns, such as RCCTPD=CH, replace
        /// these defaults.
        /// </summary>
        private static DataRow Cabecalho(string sNumero, params string[] campos)
        {
            return Linha("RCC", new[] { "RCCTPD=RE", "RCCSER=A", "RCCNDC=" + sNumero, "RCCDTA=20240315", "RCCCLI=C1", "RCCVLR=150" }.Concat(campos).ToArray());
        }

        private static DataRow[] DuasFaturas(string sValor1 = "100", string sValor2 = "50")
        {
            return Linhas("RCL", new[] { "RCLDOT=FA", "RCLDOS=A", "RCLDON=1", "RCLVLR=" + sValor1 }, new[] { "RCLDOT=FA", "RCLDOS=A", "RCLDON=2", "RCLVLR=" + sValor2 });
        }

        /// <summary>
        /// Returns null when the settlement was not saved, as the failure tests expect.
        /// </summary>
        private CctBEDocumentoLiq Liquidacao(string sNumero)
        {
            return Erp.PagamentosRecebimentos.Liquidacoes.Edita("000", "RE", "A", sNumero);
        }

        private double ValorPendente(int iNumDoc)
        {
            return Erp.PagamentosRecebimentos.Pendentes.Edita("000", "V", "FA", "A", iNumDoc, 1, 0).ValorPendente;
        }

        /// <summary>
        /// Without the treasury link, both invoices are settled in full in RCL row order. No
        /// treasury document is made even though posting is on.
        /// </summary>
        [Fact]
        public void pRecibo_LiquidaDuasFaturasPendentes()
        {
            TipoRecibo("3", false);

            Assert.True(cPrimavera.pRecibo(Cabecalho("5"), DuasFaturas(), Linhas("RCP"), drVendedor, null, sVersao, out string sMsg), sMsg);

            CctBEDocumentoLiq oRecibo = Liquidacao("5");
            Assert.Equal("C1", oRecibo.Entidade);
            Assert.Equal(150, oRecibo.ValorRec);
            Assert.Equal(new[] { 1, 2 }, oRecibo.LinhasLiquidacao.Select(l => l.NumDocOrig));
            Assert.Equal(0, ValorPendente(1));
            Assert.Equal(0, ValorPendente(2));
            Assert.Empty(Erp.Tesouraria.Documentos.Todos);
        }

        /// <summary>
        /// With the link, each payment row becomes a debit line of MCX document 1, whose origin is
        /// the settlement.
        /// </summary>
        [Fact]
        public void pDocTesouraria_LancaOReciboEmNumerarioECheque()
        {
            TipoRecibo("3", true);
            // RCPVLD holds the cash amount and RCPVLC the cheque amount, along with the cheque
            // date, bank and number.
            DataRow[] dtRCP = Linhas("RCP", new[] { "RCPTIP=NUM", "RCPVLD=100" }, new[] { "RCPTIP=CHQ", "RCPVLC=50", "RCPDTC=20240320", "RCPBAN=BPI", "RCPNMC=123" });

            Assert.True(cPrimavera.pRecibo(Cabecalho("5"), DuasFaturas(), dtRCP, drVendedor, null, sVersao, out string sMsg), sMsg);

            TesBEDocumentoTesouraria oDoc = Erp.Tesouraria.Documentos.Edita("000", "MCX", "2024", 1);
            Assert.Equal(Liquidacao("5").ID, oDoc.IdDocOrigem);
            Assert.Equal(150, oDoc.TotalDebito);
            Assert.Equal("Documento de Conta Corrente RE Nº 5/A", oDoc.Observacoes);
            TesBELinhaDocTesouraria oNumerario = oDoc.Linhas.GetEdita(1), oCheque = oDoc.Linhas.GetEdita(2);
            Assert.Equal(("NUM", "CX", 100.0), (oNumerario.MovimentoBancario, oNumerario.Conta, oNumerario.Debito));
            Assert.Equal(("CHQ", "CX", 50.0), (oCheque.MovimentoBancario, oCheque.Conta, oCheque.Debito));
            // A cheque dated day 20 on a receipt dated day 15 is pre-dated.
            Assert.Equal(("BPI", "123", true), (oCheque.BalcaoCheque, oCheque.Numero, oCheque.PreDatado));
            // Cheque day 20 plus the 2 days of CHQ gives value day 22.
            Assert.Equal(new DateTime(2024, 3, 22), oCheque.DataValor);
        }

        /// <summary>
        /// A category-5 type with account type CCH and state CHQ turns the receipt into a transfer
        /// numbered by RCCNDC, posted to treasury once. The sale part shows pDocTesourariaTrans
        /// posting from the sale whether or not a transfer is passed.
        /// </summary>
        [Fact]
        public void pDocTesourariaTrans_TransfereOsChequesSobORCCNDCELancaATransferenciaUmaSoVez()
        {
            Erp.PagamentosRecebimentos.TabCCorrentes.Actualiza(new CctBETabCCorrente { Documento = "CH", TipoDocumento = "5", LigaBNC = true, Estado = "CHQ", TipoConta = "CCH" });
            TipoDocumento("CH");
            // The cheque is dated the receipt's own day, so it is not pre-dated.
            DataRow dtRCP = Linha("RCP", "RCPTIP=CHQ", "RCPVLC=150", "RCPDTC=20240315", "RCPBAN=BPI", "RCPNMC=77");

            Assert.True(cPrimavera.pRecibo(Cabecalho("8", "RCCTPD=CH"), DuasFaturas(), new[] { dtRCP }, drVendedor, null, sVersao, out string sMsg), sMsg);
            // The same type and number again is refused, and the Single calls below show that
            // nothing was kept a second time.
            Assert.False(cPrimavera.pRecibo(Cabecalho("8", "RCCTPD=CH"), DuasFaturas(), new[] { dtRCP }, drVendedor, null, sVersao, out sMsg));
            Assert.Equal("O documento já existe.", sMsg);

            CctBEDocumentoTransf oTransf = Erp.PagamentosRecebimentos.Transferencias.Todos.Single();
            Assert.Equal((8, "CCH", "CHQ", 150.0), (oTransf.NumDoc, oTransf.TipoContaDestino, oTransf.EstadoDestino, oTransf.TotalDoc));
            Assert.Equal(new[] { "H1", "H2" }, oTransf.DocumentosTransferir.Select(l => l.IDHistorico));
            TesBEDocumentoTesouraria oDoc = Erp.Tesouraria.Documentos.Todos.Single();
            Assert.Equal(oTransf.ID, oDoc.IdDocOrigem);
            TesBELinhaDocTesouraria oCheque = oDoc.Linhas.Single();
            Assert.Equal(("CX", 150.0, "77", false), (oCheque.Conta, oCheque.Debito, oCheque.Numero, oCheque.PreDatado));

            // A sale, without or with a transfer, posts from the sale's header row.
            TipoDocumento("VD", sCateg: "3");
            // Sale VD A/7 to C1 for 150, with ID V7, is built here and handed straight to
            // pDocTesourariaTrans without being saved.
            VndBEDocumentoVenda oVenda = new VndBEDocumentoVenda { Filial = "000", Tipodoc = "VD", Serie = "A", NumDoc = 7, ID = "V7", TipoEntidade = "C", Entidade = "C1", DataDoc = new DateTime(2024, 3, 15), TotalDocumento = 150 };
            DataRow dtDCC = Linha("DCC", "DCCTPD=VD", "DCCSER=A", "DCCNDC=7", "DCCDTA=20240315");
            DataRow[] dtDCP = Linhas("DCP", new[] { "DCPTIP=NUM", "DCPVLD=150" });
            Assert.True(cPrimavera.pDocTesourariaTrans(null, dtDCC, dtDCP, drVendedor, out sMsg, oVenda), sMsg);
            // Passing the transfer still gives a document whose origin is the sale, V7.
            Assert.True(cPrimavera.pDocTesourariaTrans(oTransf, dtDCC, dtDCP, drVendedor, out sMsg, oVenda), sMsg);
            TesBEDocumentoTesouraria[] oDocsVenda = Erp.Tesouraria.Documentos.Todos.Where(d => d.Observacoes == "Documento de Venda VD A/7").ToArray();
            Assert.Equal(new[] { ("C1", 150.0, "V7", "CX", 150.0), ("C1", 150.0, "V7", "CX", 150.0) },
                oDocsVenda.Select(d => (d.Entidade, d.TotalDebito, d.IdDocOrigem, d.Linhas.Single().Conta, d.Linhas.Single().Debito)));
        }

        [Fact]
        public void pRecibo_RepartaODescontoPelasLinhasEAUltimaFicaComORestante()
        {
            TipoRecibo("3", false);
            Erp.PagamentosRecebimentos.Pendentes.Actualiza(Pendente(1, 123.45));

            Assert.True(cPrimavera.pRecibo(Cabecalho("5", "RCCTXD=2", "RCCVLD=3.48"), DuasFaturas("123.45"), Linhas("RCP"), drVendedor, null, sVersao, out string sMsg), sMsg);

            CctBELinhaLiq[] linhas = Liquidacao("5").LinhasLiquidacao.ToArray();
            Assert.Equal(2.47, linhas[0].ValorDesconto, 2);
            Assert.Equal(120.98, linhas[0].ValorRec, 2);
            Assert.Equal(1.01, linhas[1].ValorDesconto, 2);
            Assert.Equal(48.99, linhas[1].ValorRec, 2);
            Assert.Equal(0, ValorPendente(1), 2);
            Assert.Equal(0, ValorPendente(2), 2);
        }

        /// <summary>
        /// Category 6 adds one LT title of posting type 001 for the whole 150. It falls due on the
        /// first cheque date or, when there is none, today.
        /// </summary>
        [Fact]
        public void pRecibo_TituloVenceNaPrimeiraDataDePagamentoOuHoje()
        {
            TipoRecibo("6", false);
            Erp.Base.Series.Actualiza(new BasBESerie { Modulo = "M", TipoDocumento = "LT", Serie = "A", TipoLancamento = "001" });
            DataRow[] dtComData = Linhas("RCP", new[] { "RCPTIP=NUM", "RCPVLD=10" }, new[] { "RCPTIP=CHQ", "RCPVLC=140", "RCPDTC=20240415" });
            // Here the date sits on a cash row, which receipt 6 is expected to ignore.
            DataRow[] dtSemData = Linhas("RCP", new[] { "RCPTIP=NUM", "RCPVLD=150", "RCPDTC=20240415" });

            Assert.True(cPrimavera.pRecibo(Cabecalho("5"), DuasFaturas(), dtComData, drVendedor, null, sVersao, out string sMsg), sMsg);
            Assert.True(cPrimavera.pRecibo(Cabecalho("6"), DuasFaturas(), dtSemData, drVendedor, null, sVersao, out sMsg), sMsg);

            CctBETitulo oTitulo = Liquidacao("5").TitulosGerar.Single();
            Assert.Equal(("LT", "001", 150.0), (oTitulo.Tipodoc, oTitulo.TipoLancamento, oTitulo.ValorTotal));
            Assert.Equal(new DateTime(2024, 4, 15), oTitulo.DataVenc);
            Assert.Equal(DateTime.Today, Liquidacao("6").TitulosGerar.Single().DataVenc);
        }

        /// <summary>
        /// A card payment, with the seller's cheque account cleared, goes to the suggested order
        /// account ORD. A seller cash account that does not exist fails the receipt.
        /// </summary>
        [Fact]
        public void pDocTesouraria_CartaoVaiParaAContaOrdemSugeridaEContaCaixaInexistenteERecusada()
        {
            TipoRecibo("3", true);
            drVendedor["USRContaCheque"] = "";

            Assert.True(cPrimavera.pRecibo(Cabecalho("5"), DuasFaturas(), new[] { Linha("RCP", "RCPTIP=CC", "RCPVLO=150") }, drVendedor, null, sVersao, out string sMsg), sMsg);
            Assert.Equal("ORD", Erp.Tesouraria.Documentos.Todos.Single().Linhas.GetEdita(1).Conta);

            // CX9 is not among the registered accounts CX and BCO.
            drVendedor["USRContaNumer"] = "CX9";
            Assert.False(cPrimavera.pRecibo(Cabecalho("6"), DuasFaturas(), new[] { Linha("RCP", "RCPTIP=NUM", "RCPVLD=150") }, drVendedor, null, sVersao, out sMsg));
            Assert.Equal("Conta caixa [CX9] definida para o vendedor [1] não existe.", sMsg);
        }

        /// <summary>
        /// Parameters without a quick-post document fail the treasury step, and the whole receipt
        /// is undone: no settlement is kept and both pendings are back at 100 and 50.
        /// </summary>
        [Fact]
        public void pRecibo_FalhaNaTesourariaDesfazTodoORecibo()
        {
            TipoRecibo("3", true);
            Erp.Tesouraria.Parametros.Actualiza(new TesBEParametros());

            Assert.False(cPrimavera.pRecibo(Cabecalho("5"), DuasFaturas(), new[] { Linha("RCP", "RCPTIP=NUM", "RCPVLD=150") }, drVendedor, null, sVersao, out string sMsg));

            Assert.Equal("Documento de Tesouraria não configurado [Lançamento Bancos].", sMsg);
            Assert.Null(Liquidacao("5"));
            Assert.Equal(100, ValorPendente(1));
            Assert.Equal(50, ValorPendente(2));
        }

        /// <summary>
        /// A pending that cannot be found is refused, whether it is sought by document number or by
        /// RCLACL field 5.
        /// </summary>
        [Fact]
        public void pRecibo_PendenteInexistenteERecusado()
        {
            TipoRecibo("3", false);
            DataRow[] dtPorNumero = Linhas("RCL", new[] { "RCLDOT=FA", "RCLDOS=A", "RCLDON=9", "RCLVLR=10" });
            // Field 5 gives the branch, history ID and state. H9 matches no pending, even though
            // FA A/1 exists.
            DataRow[] dtPorHistorico = Linhas("RCL", new[] { "RCLDOT=FA", "RCLDOS=A", "RCLDON=1", "RCLVLR=10", "RCLACL=" + Acl("", "", "", "", "000;H9;PEN") });

            Assert.False(cPrimavera.pRecibo(Cabecalho("5"), dtPorNumero, Linhas("RCP"), drVendedor, null, sVersao, out string sMsg));
            Assert.Equal("O Pendente FA A/9 Módulo=V Filial=000 não existe no ERP!", sMsg);
            Assert.False(cPrimavera.pRecibo(Cabecalho("5"), dtPorHistorico, Linhas("RCP"), drVendedor, null, sVersao, out sMsg));
            Assert.Equal("O Pendente com o idhistorico=H9 e estado=PEN não existe no ERP!", sMsg);
            Assert.Null(Liquidacao("5"));
        }
    }
}
