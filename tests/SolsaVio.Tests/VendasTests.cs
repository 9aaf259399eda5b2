/*
 * Sends header, line and optional lot and payment rows through pDocVendas, then reads the saved
 * sales document back to check its header, lines, VAT summary and totals. The helpers build
 * invoice FA A/7 for C1, made of 2×50 at 23% plus 1×50 at 6%. Tests override single columns to
 * cover prospects, value discounts, comment lines, column maps, lots, credit notes, cancellation,
 * re-integration, credit limits, stock reservation and treasury posting.
 */
using System;
using System.Data;
using System.Linq;
using BasBE100;
using CrmBE100;
using StdBE100;
using TesBE100;
using VndBE100;
using Xunit;

namespace SolsaVio.Tests
{
    public class VendasTests : Ambiente
    {
        /// <summary>
        /// Runs before each test. It sets up FA with SAF-T type FT, articles A1 and A2 in unit UN,
        /// and client C1 with payment condition "2", which the first test expects on the document.
        /// </summary>
        public VendasTests()
        {
            TipoDocumento("FA");
            Erp.Vendas.TabVendas.Actualiza(new VndBETabVenda { Documento = "FA", SAFTTipoDocumento = "FT" });
            Erp.Base.Artigos.Actualiza(new BasBEArtigo { Artigo = "A1", Descricao = "Parafuso", UnidadeBase = "UN" });
            Erp.Base.Artigos.Actualiza(new BasBEArtigo { Artigo = "A2", Descricao = "Porca", UnidadeBase = "UN" });
            Erp.Base.Clientes.Actualiza(new BasBECliente { Cliente = "C1", Nome = "Cliente Um", NomeFiscal = "Cliente Um", CondPag = "2" });
        }

        /// <summary>A DCCACL or DCLACL value with the given fields at their 1-based positions.</summary>
        private static string AclCom(params (int iCampo, string sValor)[] campos)
        {
            // The array is sized by the highest position, so AclCom((38, "V1")) gives 38 fields
            // with only the last one set. An empty list throws in Max, and a repeated position
            // keeps its last value.
            string[] valores = new string[campos.Max(c => c.iCampo)];
            for (int i = 0; i < valores.Length; i++) valores[i] = "";
            foreach ((int iCampo, string sValor) in campos) valores[iCampo - 1] = sValor;
            return Acl(valores);
        }

        /// <summary>The header of invoice FA A/7 to C1 (150 + 26 VAT), with the given columns replaced.</summary>
        private static DataRow Cabecalho(params string[] campos)
        {
            // 150 of goods plus 26 of VAT make the 176 total. DCCACL field 38 carries V1, the
            // expected Responsavel, and DCCTX1 and DCCTX2 list the two VAT rates of the lines.
            string[] padrao = { "DCCTPD=FA", "DCCSER=A", "DCCNDC=7", "DCCCLI=C1", "DCCNOM=Cliente Um, Lda.", "DCCMOR=Rua A 1", "DCCLOC=Braga",
                "DCCCPT=4700-001", "DCCNCT=500100200", "DCCDTA=20240315", "DCCDTV=20240415", "DCCTIP=F", "DCCSIG=assinatura1", "DCCSIV=1",
                "DCCTX1=23", "DCCTX2=6", "DCCVLI=150", "DCCVIV=26", "DCCTDC=176", "DCCACL=" + AclCom((38, "V1")) };
            // Later columns replace these defaults, which DCCTPD=EP and DCCNDC=8 rely on.
            return Linha("DCC", padrao.Concat(campos).ToArray());
        }

        private static string[] LinhaFatura(int iLinha, string sArtigo, string sQtd, string sPreco, string sTaxa, string sBase, string sIva, params string[] campos)
        {
            // The VAT code goes in both DCLTXI and DCLIVA. DCLACL field 3 holds the line base,
            // field 26 its VAT and field 34 the unit price. A DCLACL passed in campos replaces
            // this one.
            string[] padrao = { "DCLLIN=" + iLinha, "DCLART=" + sArtigo, "DCLQT2=" + sQtd, "DCLPRU=" + sPreco, "DCLTXI=" + sTaxa, "DCLIVA=" + sTaxa,
                "DCLDSA=" + sArtigo + " da app", "DCLACL=" + AclCom((3, sBase), (26, sIva), (34, sPreco)) };
            return padrao.Concat(campos).ToArray();
        }

        private static DataRow[] LinhasFatura()
        {
            return Linhas("DCL", LinhaFatura(1, "A1", "2", "50", "23", "100", "23"), LinhaFatura(2, "A2", "1", "50", "6", "50", "3"));
        }

        private bool Integra(DataRow dcc, DataRow[] dcl, out string sMsg, DataRow[] dcp = null)
        {
            return cPrimavera.pDocVendas(dcc, dcl, null, null, dcp, drVendedor, null, sVersao, out sMsg);
        }

        private VndBEDocumentoVenda Documento(string sTipo = "FA", int iNumero = 7)
        {
            // Reads the document in branch 000, series A, and returns null when it was not saved.
            return Erp.Vendas.Documentos.Edita("000", sTipo, "A", iNumero);
        }

        /// <summary>
        /// Header fields, the due date, signature data, lines, the totals and one VAT summary entry
        /// per code in line order all follow the rows.
        /// </summary>
        [Fact]
        public void pDocVendas_CriaAFaturaComCabecalhoLinhasResumoDeIvaETotais()
        {
            Assert.True(Integra(Cabecalho(), LinhasFatura(), out string sMsg), sMsg);

            VndBEDocumentoVenda doc = Documento();
            Assert.Equal(("C", "C1", "Cliente Um, Lda.", "Rua A 1", "Braga", "500100200", "2"), (doc.TipoEntidade, doc.Entidade, doc.Nome, doc.Morada, doc.Localidade, doc.NumContribuinte, doc.CondPag));
            Assert.Equal((new DateTime(2024, 3, 15), new DateTime(2024, 4, 15), "V1", "utilizador"), (doc.DataDoc, doc.DataVenc, doc.Responsavel, doc.Utilizador));
            Assert.Equal(("assinatura1", "1", "0240"), (doc.Assinatura, doc.VersaoAssinatura, doc.Certificado));
            // Saving number 7 leaves the FA A series counter at 7.
            Assert.Equal(7, Erp.Base.Series.Edita("V", "FA", "A").Numerador);

            Assert.Equal(2, doc.Linhas.NumItens);
            VndBELinhaDocumentoVenda l1 = doc.Linhas.GetEdita(1), l2 = doc.Linhas.GetEdita(2);
            Assert.Equal(("A1", "A1 da app", 2.0, 50.0, "23", 23.0), (l1.Artigo, l1.Descricao, l1.Quantidade, l1.PrecUnit, l1.CodIva, l1.TotalIva));
            Assert.Equal(("A2", 1.0, 6.0, 3.0), (l2.Artigo, l2.Quantidade, (double)(float)l2.TaxaIva, l2.TotalIva));

            Assert.Equal(new[] { ("23", 23.0, 100.0, 23.0), ("6", 6.0, 50.0, 3.0) },
                doc.ResumoIva.Select(r => (r.CodIva, r.TaxaIva, r.Incidencia, r.Valor)).ToArray());
            Assert.Equal((150.0, 26.0, 0.0, 176.0), (doc.TotalMerc, doc.TotalIva, doc.TotalDesc, doc.TotalDocumento));
        }

        /// <summary>
        /// For a type enabled for prospects, code "P.PR1" with DCCACL field 47 set to "P" saves
        /// against external entity PR1 as type X. The document takes the app's name, condition 3
        /// from CFGCondVendDefault, and the entity's seller V9 over V1 from field 38.
        /// </summary>
        [Fact]
        public void pDocVendas_ProspectDaEntidadeExternaComONomeDaAppEACondicaoPorDefeito()
        {
            TipoDocumento("EP", sVndCli: "1");
            Parametro("CFGCondVendDefault", "3");
            Erp.CRM.EntidadesExternas.Actualiza(new CrmBEEntidadeExterna { Entidade = "PR1", Nome = "Prospect Um", Vendedor = "V9" });

            Assert.True(Integra(Cabecalho("DCCTPD=EP", "DCCCLI=P.PR1", "DCCNOM=Prospect da App", "DCCACL=" + AclCom((38, "V1"), (47, "P"))), LinhasFatura(), out string sMsg), sMsg);

            VndBEDocumentoVenda doc = Documento("EP");
            Assert.Equal(("X", "PR1", "Prospect da App", "3", "V9"), (doc.TipoEntidade, doc.Entidade, doc.Nome, doc.CondPag, doc.Responsavel));
            Assert.Equal(2, doc.Linhas.NumItens);
        }

        [Fact]
        public void pDocVendas_DescontoEmValorFicaNumaLinhaEspecialAposALinha()
        {
            // DCLACL field 24 holds 12.3, which is the 10 discount plus its 23% VAT and becomes
            // the discount line's unit price.
            DataRow[] dcl = Linhas("DCL", LinhaFatura(1, "A1", "2", "50", "23", "90", "20.7", "DCLVD1=10", "DCLVLD=10",
                "DCLACL=" + AclCom((3, "90"), (24, "12.3"), (26, "20.7"), (34, "45"))));
            Assert.True(Integra(Cabecalho("DCCVLI=90", "DCCVIV=20.7", "DCCTDC=110.7", "DCCVDC=10"), dcl, out string sMsg), sMsg);

            VndBEDocumentoVenda doc = Documento();
            Assert.Equal(2, doc.Linhas.NumItens);
            VndBELinhaDocumentoVenda linha = doc.Linhas.GetEdita(1), desconto = doc.Linhas.GetEdita(2);
            Assert.Equal(("10", "40"), (linha.TipoLinha, desconto.TipoLinha));
            Assert.Equal((12.3, "23", 23.0), (desconto.PrecUnit, desconto.CodIva, (double)(float)desconto.TaxaIva));
            // The discount line keeps VAT code 23, and its VAT is 10 × 23% = 2.3.
            Assert.Equal(2.3, desconto.TotalIva, 6);
            Assert.Equal((10.0, 10.0), (linha.ValorLiquidoDesconto, linha.TotalDA));
            Assert.Equal(2.3, linha.IvaValorDesconto, 6);
            // The goods line keeps VAT on the full 100, which is 23, and records the 2.3 on the
            // discount separately, so 23 − 2.3 = 20.7.
            Assert.Equal(23.0, linha.TotalIva, 6);
            Assert.Equal(10.0, doc.TotalDesc);

            // A value discount with a percentage discount 2 on the same line is refused.
            dcl = Linhas("DCL", LinhaFatura(1, "A1", "2", "50", "23", "90", "20.7", "DCLVD1=10", "DCLTD2=5"));
            // The document is refused before saving, so document 8 never appears.
            Assert.False(Integra(Cabecalho("DCCNDC=8"), dcl, out sMsg));
            Assert.Equal("Desconto em valor e em precentagem em simultâneo não são suportados!", sMsg);
            Assert.Null(Documento(iNumero: 8));
        }

        /// <summary>
        /// A line remark with no column map becomes a type-60 comment line right after its line.
        /// </summary>
        [Fact]
        public void pDocVendas_ObservacoesDaLinhaSemMapaFicamNumaLinhaDeComentario()
        {
            DataRow[] dcl = Linhas("DCL", LinhaFatura(1, "A1", "2", "50", "23", "100", "23", "DCLOBS=Entregar de manhã"), LinhaFatura(2, "A2", "1", "50", "6", "50", "3"));
            Assert.True(Integra(Cabecalho(), dcl, out string sMsg), sMsg);

            VndBEDocumentoVenda doc = Documento();
            Assert.Equal(new[] { ("10", "A1"), ("60", "Entregar de manhã"), ("10", "A2") },
                doc.Linhas.Select(l => (l.TipoLinha, l.TipoLinha == "60" ? l.Descricao : l.Artigo)).ToArray());
        }

        /// <summary>
        /// Mapa routes header columns to CabecDoc targets and line columns to LinhasDoc targets,
        /// for standard properties and CDU_ fields alike. A mapped DCLOBS replaces the description
        /// and adds no comment line.
        /// </summary>
        [Fact]
        public void pDocVendas_CamposDoCabecalhoEDasLinhasPelosMapas()
        {
            // Declares a text user field on the header and an integer user field on lines, for the
            // mapped columns to fill.
            Empresa.DefineCampoUtil<VndBEDocumentoVenda>("CDU_Obra", StdBETipos.EnumTipoCampo.ettiTexto);
            Empresa.DefineCampoUtil<VndBELinhaDocumentoVenda>("CDU_Caixas", StdBETipos.EnumTipoCampo.Integer);
            Mapa("DCC", 1, "DCCOBR", "CabecDoc.CDU_Obra");
            Mapa("DCC", 2, "DCCDFN", "CabecDoc.DescFinanceiro");
            Mapa("DCC", 3, "DCCIVC", "CabecDoc.TrataIvaCaixa");
            Mapa("DCL", 15, "DCLOBS", "LinhasDoc.Descricao");
            Mapa("DCL", 16, "DCLCXS", "LinhasDoc.CDU_Caixas");
            Mapa("DCL", 17, "DCLCOM", "LinhasDoc.Comissao");
            DataRow[] dcl = Linhas("DCL", LinhaFatura(1, "A1", "2", "50", "23", "100", "23", "DCLCXS=3", "DCLCOM=2.5"), LinhaFatura(2, "A2", "1", "50", "6", "50", "3", "DCLOBS=Porca inox M8", "DCLCXS=", "DCLCOM="));
            Assert.True(Integra(Cabecalho("DCCOBR=Obra 7", "DCCDFN=1.5", "DCCIVC=1"), dcl, out string sMsg), sMsg);

            VndBEDocumentoVenda doc = Documento();
            // DCCIVC=1 switches TrataIvaCaixa on, and DCCDFN=1.5 becomes DescFinanceiro.
            Assert.Equal(("Obra 7", 1.5, true, 2.5), ((string)doc.CamposUtil["CDU_Obra"].Valor, doc.DescFinanceiro, doc.TrataIvaCaixa, doc.Linhas.GetEdita(1).Comissao));
            Assert.Equal(new[] { "A1 da app", "Porca inox M8" }, doc.Linhas.Select(l => l.Descricao).ToArray());
            Assert.Equal(new object[] { 3, "" }, doc.Linhas.Select(l => (object)l.CamposUtil["CDU_Caixas"].Valor).ToArray());
        }

        /// <summary>
        /// With CFGCriaLoteDoc on and CFGLoteAsSerialNumber off, serial-tracked S1 takes its lot
        /// and serial from the DCT row whose year, type, series, number and line match its DCL row.
        /// Lot L1 is created as well.
        /// </summary>
        [Fact]
        public void pDocVendas_ArtigoComSerieLevaOLoteDasSuasLinhasDCT()
        {
            Parametro("CFGCriaLoteDoc", "1");
            Parametro("CFGLoteAsSerialNumber", "0");
            Erp.Base.Artigos.Actualiza(new BasBEArtigo { Artigo = "S1", Descricao = "Caldeira", UnidadeBase = "UN", TrataNumerosSerie = true });
            // pDocVendas takes the DCT rows as a table, here the table of the row just built.
            DataTable dct = Linhas("DCT", new[] { "DCTEXR=2024", "DCTTPD=FA", "DCTSER=A", "DCTNDC=7", "DCTLIN=1", "DCTLOT=L1", "DCTNSR=NS1" })[0].Table;
            DataRow[] dcl = Linhas("DCL", LinhaFatura(1, "S1", "1", "50", "23", "50", "11.5", "DCLEXR=2024", "DCLTPD=FA", "DCLSER=A", "DCLNDC=7"));

            Assert.True(cPrimavera.pDocVendas(Cabecalho("DCCVLI=50", "DCCVIV=11.5", "DCCTDC=61.5"), dcl, dct, null, null, drVendedor, null, sVersao, out string sMsg), sMsg);

            VndBELinhaDocumentoVenda linha = Documento().Linhas.GetEdita(1);
            Assert.Equal(("L1", "NS1", true), (linha.Lote, linha.NumerosSerie.Single().NumeroSerie, Erp.Inventario.ArtigosLotes.Existe("S1", "L1")));
        }

        [Fact]
        public void pDocVendas_NotaDeCreditoRefereAFaturaDeOrigemESuasLinhas()
        {
            TipoDocumento("NC");
            Erp.Vendas.TabVendas.Actualiza(new VndBETabVenda { Documento = "NC", SAFTTipoDocumento = "NC" });
            Parametro("CFGPRIMotivoNC", "M1");
            Erp.Base.MotivosEstorno.Actualiza(new BasBEMotivoEstorno { Motivo = "M1", Descricao = "Devolução" });
            // Saves FA A/7 first, so the reference has a line to point at.
            Assert.True(Integra(Cabecalho(), LinhasFatura(), out string sMsg), sMsg);

            DataRow[] dcl = Linhas("DCL", LinhaFatura(1, "A2", "1", "50", "6", "50", "3", "DCLOTP=FA", "DCLOSR=A", "DCLOND=7", "DCLOLN=2"));
            // Only the 6% rate remains, so DCCTX2 is blank and the total is 50 + 3 = 53.
            Assert.True(Integra(Cabecalho("DCCTPD=NC", "DCCNDC=3", "DCCSIG=assinatura2", "DCCTX1=6", "DCCTX2=", "DCCVLI=50", "DCCVIV=3", "DCCTDC=53"), dcl, out sMsg), sMsg);

            VndBEDocumentoVenda nc = Documento("NC", 3);
            Assert.Equal(("FA", "A", "7"), (nc.RefTipoDocOrig, nc.RefSerieDocOrig, nc.RefDocOrig));
            Assert.Equal(("M1", "Devolução"), (nc.MotivoEmissao, nc.DescricaoMotivoEmissao));
            Assert.Equal(1, nc.Linhas.NumItens);
            Assert.Equal((Documento().Linhas.GetEdita(2).IdLinha, "A2", 1.0), (nc.Linhas.GetEdita(1).IdLinhaOrigemCopia, nc.Linhas.GetEdita(1).Artigo, nc.Linhas.GetEdita(1).Quantidade));
        }

        /// <summary>
        /// DCCANU=S with the reason in DCCMTA cancels FA A/7 when it is re-sent, and creates A/8
        /// already cancelled. Both documents keep their two lines.
        /// </summary>
        [Fact]
        public void pDocVendas_AnuladoNaAppAnulaODocumentoExistenteOuONovo()
        {
            Assert.True(Integra(Cabecalho(), LinhasFatura(), out string sMsg), sMsg);
            Assert.True(Integra(Cabecalho("DCCANU=S", "DCCMTA=Engano"), LinhasFatura(), out sMsg), sMsg);
            Assert.Equal((true, "Engano", 2), (Documento().Anulado, Documento().MotivoAnulacao, Documento().Linhas.NumItens));

            Assert.True(Integra(Cabecalho("DCCNDC=8", "DCCANU=S", "DCCMTA=Duplicado"), LinhasFatura(), out sMsg), sMsg);
            Assert.Equal((true, "Duplicado", 2), (Documento(iNumero: 8).Anulado, Documento(iNumero: 8).MotivoAnulacao, Documento(iNumero: 8).Linhas.NumItens));
        }

        /// <summary>
        /// The same signature and time rebuild the lines, so one line of 4 × 50 = 200 plus 46 VAT =
        /// 246 replaces the two old lines. A different signature is refused and leaves the document
        /// untouched.
        /// </summary>
        [Fact]
        public void pDocVendas_ReintegracaoComAMesmaAssinaturaRefazAsLinhasEComOutraERecusada()
        {
            Assert.True(Integra(Cabecalho("DCCHOR=1030"), LinhasFatura(), out string sMsg), sMsg);

            DataRow[] dcl = Linhas("DCL", LinhaFatura(1, "A1", "4", "50", "23", "200", "46"));
            Assert.True(Integra(Cabecalho("DCCHOR=1030", "DCCVLI=200", "DCCVIV=46", "DCCTDC=246"), dcl, out sMsg), sMsg);
            Assert.Equal((1, 4.0, 246.0), (Documento().Linhas.NumItens, Documento().Linhas.GetEdita(1).Quantidade, Documento().TotalDocumento));

            dcl = Linhas("DCL", LinhaFatura(1, "A2", "9", "50", "6", "450", "27"));
            Assert.False(Integra(Cabecalho("DCCHOR=1030", "DCCSIG=outra", "DCCVLI=450", "DCCVIV=27", "DCCTDC=477"), dcl, out sMsg));
            Assert.Equal("O documento já existe com uma data e/ou uma hash diferente, por isso não é possível re-integrar!", sMsg);
            VndBEDocumentoVenda doc = Documento();
            Assert.Equal(("assinatura1", 1, "A1", 4.0, 246.0), (doc.Assinatura, doc.Linhas.NumItens, doc.Linhas.GetEdita(1).Artigo, doc.Linhas.GetEdita(1).Quantidade, doc.TotalDocumento));
        }

        /// <summary>
        /// C1 gets a value credit limit of 1000, and direct SQL adds debt 850 plus pending orders
        /// 50, leaving 100 against the 176 invoice. DCCACL field 30 "S" asks for the lift. The
        /// document saves marked in CDU_Desbloqueado, and the limit is back on afterwards.
        /// </summary>
        [Fact]
        public void pDocVendas_LimiteDeCreditoEmValorELevantadoParaGravarERepostoDepois()
        {
            Parametro("CFGPriIntDocCliBlockUserField", "CDU_Desbloqueado");
            BasBECliente cliente = Erp.Base.Clientes.Edita("C1");
            cliente.LimiteCredValor = true;
            cliente.Limitecredito = 1000;
            Erp.Base.Clientes.Actualiza(cliente);
            Empresa.ExecutaSql("INSERT INTO Clientes (Cliente, TotalDeb, EncomendasPendentes) VALUES (@cliente, @deb, @enc)", ("@cliente", "C1"), ("@deb", 850.0), ("@enc", 50.0));
            string sAcl = "DCCACL=" + AclCom((30, "S"), (38, "V1"));

            Assert.True(Integra(Cabecalho(sAcl), LinhasFatura(), out string sMsg), sMsg);
            Assert.Equal(1, Documento().CamposUtil["CDU_Desbloqueado"].Valor);
            Assert.Equal((true, 1000.0), (Erp.Base.Clientes.Edita("C1").LimiteCredValor, Erp.Base.Clientes.Edita("C1").Limitecredito));

            // A document that fails after the lift leaves neither the document nor the lift behind.
            DataRow[] dcl = Linhas("DCL", LinhaFatura(1, "A9", "1", "50", "23", "50", "11.5"));
            // A9 is not a registered article, so document 8 fails.
            Assert.False(Integra(Cabecalho(sAcl, "DCCNDC=8"), dcl, out sMsg));
            Assert.Equal("Código do artigo A9 não encontrado no Primavera", sMsg);
            Assert.Null(Documento(iNumero: 8));
            Assert.True(Erp.Base.Clientes.Edita("C1").LimiteCredValor);
        }

        /// <summary>
        /// With reservation on, each line reserves up to the stock of warehouse ARM1 from DCCARO.
        /// A1 wants 2 with stock 1 and reserves 1; A2 wants 1 with stock 5 and reserves 1.
        /// </summary>
        [Fact]
        public void pDocVendas_EncomendaReservaAQuantidadeAteAoStockDoArmazem()
        {
            TipoDocumento("ECL", sArmazem: "3", sCateg: "2");
            Parametro("CFGReservaQtdEncOrc", "1");
            foreach ((string sArtigo, double dStock) in new[] { ("A1", 1.0), ("A2", 5.0) })
                Empresa.ExecutaSql("INSERT INTO ArtigoArmazem (Artigo, Armazem, Lote, StkActual) VALUES (@artigo, 'ARM1', '', @stock)", ("@artigo", sArtigo), ("@stock", dStock));

            Assert.True(Integra(Cabecalho("DCCTPD=ECL", "DCCARO=ARM1"), LinhasFatura(), out string sMsg), sMsg);

            Assert.Equal(new[] { ("ARM1", 1.0), ("ARM1", 1.0) }, Documento("ECL").Linhas.Select(l => (l.Armazem, l.QuantReservada)).ToArray());
        }

        /// <summary>
        /// Paid documents post their DCP rows to treasury. VD posts MOV from the sale; FA with no
        /// settlement posts from module M with no origin ID; and VD with an RE settlement present
        /// takes that settlement as its origin.
        /// </summary>
        [Fact]
        public void pDocVendas_DocumentoPagoLancaOPagamentoNaTesouraria()
        {
            Parametro("CFGLancaTesouraria", "1");
            TipoDocumento("VD", sCateg: "3");
            // VD generates settlement type RE and treasury type MOV.
            Erp.Vendas.TabVendas.Actualiza(new VndBETabVenda { Documento = "VD", DocumentoLiqAGerar = "RE", DocTesAGerar = "MOV" });
            Erp.Base.Series.Actualiza(new BasBESerie { Modulo = "B", TipoDocumento = "MOV", Serie = "2024", SeriePorDefeito = true, TipoLancamento = "000" });
            Erp.Tesouraria.TabBancos.Actualiza(new TesBETabBanco { Movim = "NUM", Descricao = "Numerário", TipoMv = "D", Numerario = true });
            Erp.Tesouraria.ContasBancarias.Actualiza(new TesBEContaBancaria { Conta = "CX" });

            DataRow[] dcp = Linhas("DCP", new[] { "DCPTIP=NUM", "DCPVLD=176" });
            Assert.True(Integra(Cabecalho("DCCTPD=VD"), LinhasFatura(), out string sMsg, dcp), sMsg);

            VndBEDocumentoVenda doc = Documento("VD");
            Assert.Equal("NUM", doc.ModoPag);
            TesBEDocumentoTesouraria tes = Assert.Single(Erp.Tesouraria.Documentos.Todos);
            Assert.Equal(("MOV", "2024", "C", "C1", "V", doc.ID, 176.0, "Documento de Venda VD A/7"),
                (tes.Tipodoc, tes.Serie, tes.TipoEntidade, tes.Entidade, tes.ModuloOrigem, tes.IdDocOrigem, tes.ValorMovimento, tes.Observacoes));
            TesBELinhaDocTesouraria linha = Assert.Single(tes.Linhas);
            // The line is a 176 debit on CX, dated with DCCDTA.
            Assert.Equal(("NUM", "CX", 176.0, 0.0, new DateTime(2024, 3, 15)), (linha.MovimentoBancario, linha.Conta, linha.Debito, linha.Credito, linha.DataMovimento));

            // An invoice paid in the app, with no settlement, posts from the sale.
            Erp.Vendas.TabVendas.Actualiza(new VndBETabVenda { Documento = "FA", SAFTTipoDocumento = "FT", DocumentoLiqAGerar = "RE", DocTesAGerar = "MOV" });
            Assert.True(Integra(Cabecalho(), LinhasFatura(), out sMsg, dcp), sMsg);
            tes = Erp.Tesouraria.Documentos.Todos.Single(t => t.Observacoes == "Documento de Venda FA A/7");
            Assert.Equal(("M", "", 176.0), (tes.ModuloOrigem, tes.IdDocOrigem, tes.ValorMovimento));

            // The settlement that the sale generated is found by its own type and posted.
            Erp.Base.Series.Actualiza(new BasBESerie { Modulo = "M", TipoDocumento = "RE", Serie = "2024", SeriePorDefeito = true, Numerador = 1 });
            Erp.PagamentosRecebimentos.Liquidacoes.Actualiza(new CctBE100.CctBEDocumentoLiq { ID = "LIQ1", Filial = "000", Tipodoc = "RE", Serie = "2024", NumDoc = "1",
                TipoEntidade = "C", Entidade = "C1", DataDoc = new DateTime(2024, 3, 15), ValorRec = 176 });
            Assert.True(Integra(Cabecalho("DCCTPD=VD", "DCCNDC=8"), LinhasFatura(), out sMsg, dcp), sMsg);
            Assert.Equal("LIQ1", Erp.Tesouraria.Documentos.Todos.Single(t => t.Observacoes == "Documento de Venda VD A/8").IdDocOrigem);
        }
    }
}
