/*
 * Runs purchase documents through cPrimavera.pDocCompras and stock transfers through pDocStock,
 * then reads the results back through the test's ErpBS. The constructor seeds supplier F1, items
 * A1 and A2, serial-tracked item S1 and document types VFA and TRF. The helpers build header (DCC)
 * and line (DCL) rows with defaults, and extra "COLUNA=valor" fields are set after the defaults,
 * so they override them. Lots and serial numbers go in a separate DCT table, and tests that use
 * them first set CFGCriaLoteDoc and CFGLoteAsSerialNumber.
 */
using System;
using System.Data;
using System.Linq;
using BasBE100;
using CmpBE100;
using InvBE100;
using StdBE100;
using Xunit;

namespace SolsaVio.Tests
{
    public class ComprasStockTests : Ambiente
    {
        public ComprasStockTests()
        {
            Erp.Base.Fornecedores.Actualiza(new BasBEFornecedor { Fornecedor = "F1", Nome = "Fornecedor Um", CondPag = "2" });
            Erp.Base.TiposArtigo.Actualiza(new BasBETipoArtigo { TipoArtigo = "3", TipoLinha = "10" });
            foreach (string sArtigo in new[] { "A1", "A2" })
                Erp.Base.Artigos.Actualiza(new BasBEArtigo { Artigo = sArtigo, Descricao = "Artigo " + sArtigo, TipoArtigo = "3", UnidadeBase = "UN", UnidadeCompra = "UN" });
            // S1 is the only item with TrataNumerosSerie, so serial rows should reach only its
            // lines.
            Erp.Base.Artigos.Actualiza(new BasBEArtigo { Artigo = "S1", Descricao = "Artigo com série", TipoArtigo = "3", UnidadeBase = "UN", UnidadeCompra = "UN", TrataNumerosSerie = true });
            TipoDocumento("VFA", sArmazem: "3");
            TipoDocumento("TRF", sDirection: "3", sArmazem: "3");
        }

        /// <summary>
        /// sAnulado comes first, so a call that adds fields must pass it, as Compra("N",
        /// "DCCTX1=Obra 7"). Otherwise the first field would become sAnulado. Compra("S",
        /// "DCCMTA=M1") is the default header marked cancelled with reason M1.
        /// </summary>
        private static DataRow Compra(string sAnulado = "N", params string[] campos)
        {
            return Linha("DCC", new[] { "DCCTPD=VFA", "DCCSER=2024", "DCCNDC=1", "DCCCLI=F1", "DCCNOM=Fornecedor Um", "DCCDTA=20240115", "DCCSIG=abc", "DCCARO=A1", "DCCANU=" + sAnulado }.Concat(campos).ToArray());
        }

        private static string[] LinhaCompra(int iLinha, string sArtigo, params string[] campos)
        {
            // Defaults are quantity 2, unit price 10, and tax code and rate 23. LinhaCompra(2,
            // "A2", "DCLQT2=3") gets quantity 3, because its field is set after "DCLQT2=2".
            return new[] { "DCLEXR=2024", "DCLTPD=VFA", "DCLSER=2024", "DCLNDC=1", "DCLLIN=" + iLinha, "DCLART=" + sArtigo, "DCLQT2=2", "DCLPRU=10", "DCLIVA=23", "DCLTXI=23" }.Concat(campos).ToArray();
        }

        private bool EnviaCompra(DataRow dcc, DataRow[] dcl, DataTable dct, out string sMsg)
        {
            // Only the header, the lines and the DCT table vary between tests; the other inputs
            // are null or empty.
            return cPrimavera.pDocCompras(dcc, dcl, dct, null, new DataRow[0], drVendedor, null, sVersao, out sMsg);
        }

        /// <summary>
        /// Each access calls Edita again, so reads after a resend fetch the document anew.
        /// </summary>
        private CmpBEDocumentoCompra Compra1 { get { return Erp.Compras.Documentos.Edita("000", "VFA", "2024", 1); } }

        private static DataRow Transferencia(string sNumero, params string[] campos)
        {
            // DCCDTA with DCCHOR=1030 gives the date and time of 10:30 checked below; DCCARO and
            // DCCARD give warehouses A1 and A2.
            return Linha("DCC", new[] { "DCCTPD=TRF", "DCCSER=2024", "DCCNDC=" + sNumero, "DCCDTA=20240115", "DCCHOR=1030", "DCCARO=A1", "DCCARD=A2", "DCCANU=N" }.Concat(campos).ToArray());
        }

        private static DataRow[] LinhaTransferencia(string sNumero)
        {
            return Linhas("DCL", new[] { "DCLEXR=2024", "DCLTPD=TRF", "DCLSER=2024", "DCLNDC=" + sNumero, "DCLLIN=1", "DCLART=A1", "DCLQT2=5" });
        }

        [Fact]
        public void pDocCompras_CriaODocumentoComAsSuasLinhas()
        {
            Assert.True(EnviaCompra(Compra(), Linhas("DCL", LinhaCompra(1, "A1"), LinhaCompra(2, "A2", "DCLQT2=3", "DCLTD2=5")), null, out string sMsg), sMsg);

            CmpBEDocumentoCompra doc = Compra1;
            Assert.Equal(("F", "F1", "Fornecedor Um", "2", "abc", false), (doc.TipoEntidade, doc.Entidade, doc.Nome, doc.CondPag, doc.Assinatura, doc.Anulado));
            Assert.Equal(2, doc.Linhas.NumItens);
            Assert.Equal(("A1", 2.0, 10.0, "A1", "23"), (doc.Linhas.GetEdita(1).Artigo, doc.Linhas.GetEdita(1).Quantidade, doc.Linhas.GetEdita(1).PrecUnit, doc.Linhas.GetEdita(1).Armazem, doc.Linhas.GetEdita(1).CodIva));
            Assert.Equal(("A2", 3.0, 5.0), (doc.Linhas.GetEdita(2).Artigo, doc.Linhas.GetEdita(2).Quantidade, doc.Linhas.GetEdita(2).Desconto2));
            // Document 1 took its number from the series, so the next number must be 2.
            Assert.Equal(2, Erp.Base.Series.ProximoNumero("C", "VFA", "2024", false));
        }

        [Fact]
        public void pDocCompras_ReenviadoComDCCANUNFicaActivoEComDCCANUSFicaAnuladoEGravado()
        {
            DataRow[] dcl = Linhas("DCL", LinhaCompra(1, "A1"));
            Assert.True(EnviaCompra(Compra(), dcl, null, out string sMsg), sMsg);

            // Sent again with DCCANU=N, the document must still be active with one line, not a
            // second copy or doubled lines.
            Assert.True(EnviaCompra(Compra(), dcl, null, out sMsg), sMsg);
            Assert.False(Compra1.Anulado);
            Assert.Equal(1, Compra1.Linhas.NumItens);

            Assert.True(EnviaCompra(Compra("S", "DCCMTA=M1"), dcl, null, out sMsg), sMsg);
            // The assertions after rolling back the test's transaction hold only if the
            // cancellation and its reason were saved rather than left pending.
            Erp.DesfazTransaccao();
            Assert.Equal((true, "M1"), (Compra1.Anulado, Compra1.MotivoAnulacao));
        }

        [Fact]
        public void pDocCompras_LinhaComSeriesLevaOSeuLoteEASeguinteNaoLevaOsNumerosDeSerie()
        {
            Parametro("CFGCriaLoteDoc", "1");
            Parametro("CFGLoteAsSerialNumber", "0");
            DataTable dct = Linhas("DCT", new[] { "DCTEXR=2024", "DCTTPD=VFA", "DCTSER=2024", "DCTNDC=1", "DCTLIN=1", "DCTLOT=L1", "DCTNSR=NS1" },
                new[] { "DCTEXR=2024", "DCTTPD=VFA", "DCTSER=2024", "DCTNDC=1", "DCTLIN=1", "DCTLOT=L1", "DCTNSR=NS2" })[0].Table;

            Assert.True(EnviaCompra(Compra(), Linhas("DCL", LinhaCompra(1, "S1"), LinhaCompra(2, "A1")), dct, out string sMsg), sMsg);

            CmpBEDocumentoCompra doc = Compra1;
            Assert.Equal(new[] { "NS1", "NS2" }, doc.Linhas.GetEdita(1).NumerosSerie.Select(n => n.NumeroSerie));
            Assert.Equal(("L1", true), (doc.Linhas.GetEdita(1).Lote, Erp.Inventario.ArtigosLotes.Existe("S1", "L1")));
            Assert.Equal(0, doc.Linhas.GetEdita(2).NumerosSerie.NumItens);
        }

        [Fact]
        public void pDocCompras_LinhaDeObservacaoNaoRecebeOsValoresDaLinhaSeguinte()
        {
            Assert.True(EnviaCompra(Compra(), Linhas("DCL", LinhaCompra(1, "A1", "DCLOBS=Entregar de manhã"), LinhaCompra(2, "A2", "DCLIVA=06", "DCLTD2=5")), null, out string sMsg), sMsg);

            CmpBEDocumentoCompra doc = Compra1;
            Assert.Equal(3, doc.Linhas.NumItens);
            // The observation line keeps a null tax code and no discount instead of line A2's 06
            // and 5.
            Assert.Equal(("60", "Entregar de manhã", null, 0.0), (doc.Linhas.GetEdita(2).TipoLinha, doc.Linhas.GetEdita(2).Descricao, doc.Linhas.GetEdita(2).CodIva, doc.Linhas.GetEdita(2).Desconto2));
            Assert.Equal(("A2", "06", 5.0), (doc.Linhas.GetEdita(3).Artigo, doc.Linhas.GetEdita(3).CodIva, doc.Linhas.GetEdita(3).Desconto2));
        }

        [Fact]
        public void pDocCompras_PreencheOsCamposDosMapasDoCabecalhoEDasLinhas()
        {
            // Defines the user field CDU_Obra on purchase documents so that CabecCompras.CDU_Obra
            // exists for the map.
            Empresa.DefineCampoUtil<CmpBEDocumentoCompra>("CDU_Obra", StdBETipos.EnumTipoCampo.ettiTexto);
            Mapa("DCC", 1, "DCCTX1", "CabecCompras.CDU_Obra");
            // DCCIVC and DCLVRA are not in the Colunas lists; Linhas adds them because the rows
            // name them.
            Mapa("DCC", 2, "DCCIVC", "CabecCompras.TrataIvaCaixa");
            Mapa("DCL", 1, "DCLCMP", "LinhasCompras.Descricao");
            Mapa("DCL", 2, "DCLVRA", "LinhasCompras.VariavelA");

            // The text "1" must become true and "1.5" the number 1.5 in the mapped fields.
            Assert.True(EnviaCompra(Compra("N", "DCCTX1=Obra 7", "DCCIVC=1"), Linhas("DCL", LinhaCompra(1, "A1", "DCLCMP=Caixa azul", "DCLVRA=1.5")), null, out string sMsg), sMsg);

            Assert.Equal(("Obra 7", true), ((string)Compra1.CamposUtil["CDU_Obra"].Valor, Compra1.TrataIvaCaixa));
            Assert.Equal(("Caixa azul", 1.5), (Compra1.Linhas.GetEdita(1).Descricao, Compra1.Linhas.GetEdita(1).VariavelA));
        }

        [Fact]
        public void pDocStock_TransfereEntreDoisArmazens()
        {
            Assert.True(cPrimavera.pDocStock(Transferencia("1", "DCCOBS=Reposição"), LinhaTransferencia("1"), null, null, drVendedor, null, sVersao, out string sMsg), sMsg);

            // This Edita takes type, number, "000" and series, in that order, unlike the purchase
            // Edita above.
            InvBEDocumentoTransf doc = Erp.Inventario.Transferencias.Edita("TRF", 1, "000", "2024");
            Assert.Equal(("Reposição", new System.DateTime(2024, 1, 15, 10, 30, 0)), (doc.Observacoes, doc.Data));
            // Assert.Single also checks that there is exactly one origin line and one destination
            // line.
            InvBELinhaOrigemTransf origem = Assert.Single(doc.LinhasOrigem);
            InvBELinhaDestinoTransf destino = Assert.Single(origem.LinhasDestino);
            Assert.Equal(("A1", "A1", 5.0), (origem.Artigo, origem.Armazem, origem.Quantidade));
            Assert.Equal(("A1", "A2", 5.0), (destino.Artigo, destino.Armazem, destino.Quantidade));
        }

        [Fact]
        public void pDocStock_CriaOLoteQueAindaNaoExiste()
        {
            Parametro("CFGCriaLoteDoc", "1");
            Parametro("CFGLoteAsSerialNumber", "0");
            // DCTDVL gives the lot's expiry; its manufacture date is expected to be the document
            // date.
            DataTable dct = Linhas("DCT", new[] { "DCTEXR=2024", "DCTTPD=TRF", "DCTSER=2024", "DCTNDC=1", "DCTLIN=1", "DCTLOT=L1", "DCTDVL=20251231" })[0].Table;

            Assert.True(cPrimavera.pDocStock(Transferencia("1"), LinhaTransferencia("1"), dct, null, drVendedor, null, sVersao, out string sMsg), sMsg);

            InvBEArtigoLote lote = Erp.Inventario.ArtigosLotes.Edita("A1", "L1");
            Assert.Equal((new DateTime(2024, 1, 15), new DateTime(2025, 12, 31)), (lote.DataFabrico, lote.DataValidade));
            InvBELinhaOrigemTransf origem = Erp.Inventario.Transferencias.Edita("TRF", 1, "000", "2024").LinhasOrigem.GetEdita(1);
            Assert.Equal(("L1", "L1"), (origem.Lote, origem.LinhasDestino.GetEdita(1).Lote));

            // An item with serial numbers takes the lot of its serial rows.
            dct = Linhas("DCT", new[] { "DCTEXR=2024", "DCTTPD=TRF", "DCTSER=2024", "DCTNDC=2", "DCTLIN=1", "DCTLOT=L2", "DCTNSR=NS1" },
                new[] { "DCTEXR=2024", "DCTTPD=TRF", "DCTSER=2024", "DCTNDC=2", "DCTLIN=1", "DCTLOT=L2", "DCTNSR=NS2" })[0].Table;
            DataRow[] dcl = Linhas("DCL", new[] { "DCLEXR=2024", "DCLTPD=TRF", "DCLSER=2024", "DCLNDC=2", "DCLLIN=1", "DCLART=S1", "DCLQT2=2" });
            Assert.True(cPrimavera.pDocStock(Transferencia("2"), dcl, dct, null, drVendedor, null, sVersao, out sMsg), sMsg);
            origem = Erp.Inventario.Transferencias.Edita("TRF", 2, "000", "2024").LinhasOrigem.GetEdita(1);
            // Lot L2 must also be created for S1, since CFGCriaLoteDoc is still 1.
            Assert.Equal(("L2", 2, true), (origem.Lote, origem.NumerosSerie.NumItens, Erp.Inventario.ArtigosLotes.Existe("S1", "L2")));
        }

        [Fact]
        public void pDocStock_RecusaUmNumeroQueASerieJaPassouSemDeixarNada()
        {
            // Numerator 5 makes 6 the next number, so sending number 3 goes behind the series.
            Erp.Base.Series.Actualiza(new BasBESerie { Modulo = "S", TipoDocumento = "TRF", Serie = "2024", Numerador = 5 });

            Assert.False(cPrimavera.pDocStock(Transferencia("3"), LinhaTransferencia("3"), null, null, drVendedor, null, sVersao, out string sMsg));

            Assert.Equal("Já existe um documento com o mesmo número", sMsg);
            // The refusal must leave no transfer and the next number still at 6.
            Assert.Empty(Erp.Inventario.Transferencias.Todos);
            Assert.Equal(6, Erp.Base.Series.ProximoNumero("S", "TRF", "2024", false));
        }
    }
}
