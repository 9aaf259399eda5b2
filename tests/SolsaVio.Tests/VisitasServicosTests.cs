/*
 * Exercises the app-to-ERP import routines for visits, agenda entries, technical services and
 * expense documents, each test feeding hand-built rows to a cPrimavera method and then reading
 * back what landed in Erp. Rows come from Linha, Linhas and Acl from Ambiente, and small tables
 * from Tabela. Each test expects exactly one activity or process, so Actividade and Assert.Single
 * double as count checks. xUnit disposes the class after every test, which runs the base cleanup
 * and then removes the terminal's ToPC folder that the service tests fill with attachment files.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using CrmBE100;
using MSSDatabase;
using StpBE100;
using Xunit;

namespace SolsaVio.Tests
{
    public class VisitasServicosTests : Ambiente, IDisposable
    {
        private const int iTerminal = 5;
        private static readonly string n = Environment.NewLine;
        /// <summary>
        /// The terminal number is zero-padded to four digits, so with iTerminal 5 the folder is
        /// SyncroPath + "\TR0005\ToPC\".
        /// </summary>
        private string sToPC { get { return cDatabase.SyncroPath + "\\TR" + iTerminal.ToString("D4") + "\\ToPC\\"; } }

        /// <summary>The ToPC folder is named as src/ builds it, beside the test's folder: removed here.</summary>
        void IDisposable.Dispose()
        {
            // The path is read before the base Dispose runs, so the folder deleted is the one the
            // test used.
            string sPastaToPC = sToPC;
            // Calls the inherited public Dispose; the explicit interface method is what xUnit
            // calls, so it does not call itself.
            Dispose();
            // Only the service tests create the folder, so the existence check keeps the other
            // tests from throwing on a missing directory.
            if (Directory.Exists(sPastaToPC)) Directory.Delete(sPastaToPC, true);
        }

        /// <summary>A visit row: RTVV01 … RTVV50 unanswered unless given.</summary>
        private static DataRow Visita(params string[] campos)
        {
            // The fifty empty answers come first and the given fields after them, and the first
            // test relies on a later RTVV01=Sim counting as the answer.
            return Linha("RTV", Enumerable.Range(1, 50).Select(i => "RTVV" + i.ToString("D2") + "=").Concat(campos).ToArray());
        }

        /// <summary>An app table whose columns take the types of the first row's values.</summary>
        private static DataTable Tabela(string sColunas, params object[][] linhas)
        {
            DataTable tabela = new DataTable();
            string[] nomes = sColunas.Split(' ');
            // Needs at least one row, since column types come from linhas[0]; an int such as
            // MTVTER 0 makes an Int32 column, and every later row must match that order and those
            // types.
            for (int i = 0; i < nomes.Length; i++) tabela.Columns.Add(nomes[i], linhas[0][i].GetType());
            foreach (object[] linha in linhas) tabela.Rows.Add(linha);
            return tabela;
        }

        // MTV: src reads the visit type's mode by index 4; VIS: start date and time, end date and time by index 0 to 3.
        private const string sMTV = "MTVCOD MTVTER MTVDSC MTVACL MTVMOD";
        private const string sVIS = "VISDTI VISHRI VISDTF VISHRF VISCLI";
        /// <summary>
        /// MVDLIN n is the question paired with answer RTVVnn, as the first test's description
        /// shows.
        /// </summary>
        private const string sMVD = "MVDCOD MVDLIN MVDLBP";

        private CrmBEActividade Actividade()
        {
            // Single throws unless exactly one activity exists, so every caller also asserts that
            // only one was created or that the second call updated it.
            return Erp.CRM.Actividades.Todos.Single();
        }

        [Fact]
        public void pVisitas_CriaAActividadeComAsPerguntasRespondidas()
        {
            Erp.CRM.TiposActividade.Actualiza(new CrmBETipoActividade { TipoActividade = "V1", Descricao = "Visita comercial" });
            DataTable dtMTV = Tabela(sMTV, new object[] { "V1", 0, "Visita", "", "" });
            DataTable dtMVD = Tabela(sMVD, new object[] { "V1", 1, "Gostou?" }, new object[] { "V1", 2, "Quando volta?" }, new object[] { "V1", 3, "Quantas caixas?" });
            // Question 2 is left unanswered, so its text must not appear in the description.
            DataRow drRTV = Visita("RTVTPV=V1", "RTVCLI=C1", "RTVDTV=20250310", "RTVHRV=1015", "RTVDSC=Correu bem", "RTVV01=Sim", "RTVV03=5", "RTVGP1=-8.6", "RTVGP2=41.1");

            // The second argument is the VIS table; it is null here because the type's mode is
            // empty.
            Assert.True(cPrimavera.pVisitas(drRTV, null, drVendedor, dtMVD, dtMTV, iTerminal, null, sVersao, out string sMsg), sMsg);

            CrmBEActividade actividade = Actividade();
            Assert.Equal(Erp.CRM.TiposActividade.Edita("V1").ID, actividade.IDTipoActividade);
            Assert.Equal("Visita comercial", actividade.Resumo);
            // A plain client code gives entity type "C".
            Assert.Equal(("C", "C1", "utilizador"), (actividade.TipoEntidadePrincipal, actividade.EntidadePrincipal, actividade.Utilizador));
            Assert.Equal(new DateTime(2025, 3, 10, 10, 15, 0), actividade.DataInicio);
            // With no mode, start and end both come from RTVDTV and RTVHRV, so 20250310 and 1015
            // give 10 March 2025, 10:15 for both.
            Assert.Equal(actividade.DataInicio, actividade.DataFim);
            // Expected layout: RTVDSC, a blank line, each answered question followed by its answer
            // and a blank line, two more newlines, then RTVGP1 as longitude and RTVGP2 as
            // latitude.
            Assert.Equal("Correu bem" + n + n + "Gostou?" + n + "Sim" + n + n + "Quantas caixas?" + n + "5" + n + n + n + "Longitude: -8.6" + n + "Latitude: 41.1" + n, actividade.Descricao);
        }

        [Fact]
        public void pVisitas_TipoNovoTemADescricaoDaSuaLinhaDeMTV()
        {
            // V2 has rows for terminals 9 and 5 and is not registered beforehand; the row whose
            // MTVTER equals iTerminal must supply the new type's description.
            DataTable dtMTV = Tabela(sMTV,
                new object[] { "V2", 9, "Técnica do terminal 9", "", "" },
                new object[] { "V1", 0, "Comercial", "", "" },
                new object[] { "V2", iTerminal, "Técnica", "", "" });

            Assert.True(cPrimavera.pVisitas(Visita("RTVTPV=V2", "RTVCLI=C1", "RTVDTV=20250310"), null, drVendedor, Tabela(sMVD, new object[] { "V2", 1, "?" }), dtMTV, iTerminal, null, sVersao, out string sMsg), sMsg);

            Assert.Equal("Técnica", Erp.CRM.TiposActividade.Edita("V2").Descricao);
            // The activity summary repeats the type description.
            Assert.Equal("Técnica", Actividade().Resumo);
        }

        [Fact]
        public void pVisitas_ComModoPInicioEFimVemDaLinhaVISDoCliente()
        {
            DataTable dtMTV = Tabela(sMTV, new object[] { "V1", iTerminal, "Visita", "", "P" });
            // Only the C1 row matches RTVCLI, so the C2 row on 1 January must be ignored.
            DataTable dtVIS = Tabela(sVIS, new object[] { "20250101", "0800", "20250101", "0900", "C2" }, new object[] { "20250311", "1400", "20250311", "1530", "C1" });

            Assert.True(cPrimavera.pVisitas(Visita("RTVTPV=V1", "RTVCLI=C1", "RTVDTV=20250310", "RTVHRV=1015"), dtVIS, drVendedor, Tabela(sMVD, new object[] { "V1", 1, "?" }), dtMTV, iTerminal, null, sVersao, out string sMsg), sMsg);

            // In mode "P" the VIS row replaces RTVDTV and RTVHRV: 20250311 with 1400 and 1530 give
            // 11 March, 14:00 to 15:30.
            Assert.Equal(new DateTime(2025, 3, 11, 14, 0, 0), Actividade().DataInicio);
            Assert.Equal(new DateTime(2025, 3, 11, 15, 30, 0), Actividade().DataFim);
        }

        [Fact]
        public void pVisitas_DeUmPotencialClienteTemOCodigoSemPrefixo()
        {
            // The seventh Acl field is "P", and the code "P.123" is expected to arrive as entity
            // type "X" with code "123".
            DataRow drRTV = Visita("RTVTPV=V1", "RTVCLI=P.123", "RTVACL=" + Acl("", "", "", "", "", "", "P"), "RTVDTV=20250310");

            Assert.True(cPrimavera.pVisitas(drRTV, null, drVendedor, Tabela(sMVD, new object[] { "V1", 1, "?" }), Tabela(sMTV, new object[] { "V1", 0, "Visita", "", "" }), iTerminal, null, sVersao, out string sMsg), sMsg);

            Assert.Equal(("X", "123"), (Actividade().TipoEntidadePrincipal, Actividade().EntidadePrincipal));
        }

        [Fact]
        public void pAgenda_CriaAActividadeEDepoisActualizaA()
        {
            Erp.CRM.TiposActividade.Actualiza(new CrmBETipoActividade { TipoActividade = "REU", Descricao = "Reunião" });

            // The first call has "A" in the second Acl field and a stamp, and it gives no end
            // hour.
            Assert.True(cPrimavera.pAgenda(Linha("AGD", "AGDACL=" + Acl("", "A"), "AGDTIP=REU", "AGDSTP=AGD_20250301083000", "AGDCLI=C1", "AGDDSC=Apresentação",
                "AGDOBS=Levar catálogo", "AGDDTI=20250301", "AGDHRI=0930", "AGDDTF=20250301"), drVendedor, null, sVersao, out string sMsg), sMsg);

            CrmBEActividade actividade = Actividade();
            Assert.Equal(Erp.CRM.TiposActividade.Edita("REU").ID, actividade.IDTipoActividade);
            Assert.Equal(("Apresentação", "Levar catálogo", "0"), (actividade.Resumo, actividade.Descricao, actividade.Estado));
            Assert.Equal(("C", "C1", "utilizador", "utilizador"), (actividade.TipoEntidadePrincipal, actividade.EntidadePrincipal, actividade.Utilizador, actividade.CriadoPor));
            // The stamp AGD_20250301083000 is expected as the creation date, 1 March 2025 at
            // 08:30:00.
            Assert.Equal(new DateTime(2025, 3, 1, 8, 30, 0), actividade.DataCriacao);
            Assert.Equal(new DateTime(2025, 3, 1, 9, 30, 0), actividade.DataInicio);
            // With no AGDHRF the end is asserted half an hour after the 09:30 start.
            Assert.Equal(new DateTime(2025, 3, 1, 10, 0, 0), actividade.DataFim);

            // The second call has "E" in the second Acl field and passes the new activity's ID as
            // the stamp, so the existing activity must be edited rather than a second one added.
            Assert.True(cPrimavera.pAgenda(Linha("AGD", "AGDACL=" + Acl("", "E"), "AGDTIP=REU", "AGDSTP=" + actividade.ID, "AGDCLI=C1", "AGDDSC=Apresentação feita",
                "AGDDTI=20250301", "AGDHRI=0930", "AGDDTF=20250302", "AGDSTS=S"), drVendedor, null, sVersao, out sMsg), sMsg);

            actividade = Actividade();
            // With no AGDOBS the description takes AGDDSC, and AGDSTS=S turns the state from "0"
            // to "1".
            Assert.Equal(("Apresentação feita", "Apresentação feita", "1"), (actividade.Resumo, actividade.Descricao, actividade.Estado));
            // AGDDTF 20250302 without an end hour gives midnight of 2 March.
            Assert.Equal(new DateTime(2025, 3, 2), actividade.DataFim);
        }

        [Fact]
        public void pAgenda_LinhaDaAppSoEntraComAIntegracaoAutomaticaLigada()
        {
            Erp.CRM.TiposActividade.Actualiza(new CrmBETipoActividade { TipoActividade = "AUTO", Descricao = "Automática" });
            Parametro("CFGAGDAutoERPCode", "AUTO");
            Parametro("CFGIntegraAGDAuto", "0");
            // The row has no AGDTIP; the type must come from the CFGAGDAutoERPCode parameter.
            DataRow drAGD = Linha("AGD", "AGDPRS=A", "AGDACL=" + Acl("", "A"), "AGDDSC=Ligar ao cliente", "AGDDTI=20250301");

            // With integration off the call still succeeds but creates nothing.
            Assert.True(cPrimavera.pAgenda(drAGD, drVendedor, null, sVersao, out string sMsg), sMsg);
            Assert.Empty(Erp.CRM.Actividades.Todos);

            Parametro("CFGIntegraAGDAuto", "1");
            // The same row is sent again after the parameter is set to "1".
            Assert.True(cPrimavera.pAgenda(drAGD, drVendedor, null, sVersao, out sMsg), sMsg);
            Assert.Equal(Erp.CRM.TiposActividade.Edita("AUTO").ID, Actividade().IDTipoActividade);
        }

        private DataRow Servico()
        {
            return Linha("SRV", "SRVEXR=2025", "SRVSER=SRVX.A1", "SRVNDC=4", "SRVCLI=C1", "SRVSTP=AVARIA", "SRVDPB=Não aquece", "SRVRPT=Reparada",
                "SRVDTI=20250301", "SRVHRI=0900", "SRVDTF=20250301", "SRVHRF=1100", "SRVSTS=F", "SRVMOR=Rua A", "SRVLOC=Porto", "SRVCPT=4000-001");
        }

        private DataRow[] Equipamento()
        {
            return Linhas("SEQ", new[] { "SEQEQP=EQ1", "SEQEDS=Caldeira", "SEQESN=SN1", "SEQEDI=20240101" });
        }

        [Fact]
        public void pServicos_GravaEquipamentoProcessoAnexoEIntervencaoEReenviadoEditaOMesmoProcesso()
        {
            Erp.Base.Clientes.Actualiza(new BasBE100.BasBECliente { Cliente = "C1" });
            Directory.CreateDirectory(sToPC);
            File.WriteAllText(Path.Combine(sToPC, "2025_SRVX.A1_4_1.jpg"), "foto");
            // Acl fields six, nine and ten carry the intervention type MAN, the planned duration
            // 60 and the actual duration 90.
            DataRow[] dtSIT = Linhas("SIT", new[] { "SITLIN=1", "SITACL=" + Acl("", "", "", "", "", "MAN", "", "", "60", "90"), "SITDTI=20250301", "SITHRI=0900", "SITDTF=20250301", "SITHRF=1030", "SITRLI=Trocado o queimador" });

            Assert.True(cPrimavera.pServicos(Servico(), Equipamento(), dtSIT, null, null, drVendedor, null, sVersao, iTerminal, out string sMsg), sMsg);
            // The same service is sent twice; Assert.Single below proves the resend reuses process
            // 4.
            Assert.True(cPrimavera.pServicos(Servico(), Equipamento(), dtSIT, null, null, drVendedor, null, sVersao, iTerminal, out sMsg), sMsg);

            StpBEObjecto equipamento = Erp.ServicosTecnicos.Objectos.Edita("EQ1");
            Assert.Equal(("Caldeira", "SN1", "C1", "Rua A", "Porto", "4000-001", "T1"), (equipamento.Descricao, equipamento.NumSerie, equipamento.Cliente, equipamento.InstMorada, equipamento.InstLocal, equipamento.InstCPostal, equipamento.InstTecnico));
            Assert.Equal(new DateTime(2024, 1, 1), equipamento.InstData);

            StpBEProcesso processo = Assert.Single(Erp.ServicosTecnicos.Processos.Todos);
            Assert.Equal(4, processo.NumProcesso);
            Assert.Equal((equipamento.ID, "C1", "AVARIA", "T1"), (processo.ObjectoID, processo.Cliente, processo.TipoProcesso, processo.Tecnico));
            // SRVSTS=F is expected as Fechado true while Estado stays "0".
            Assert.Equal(("0", true, "Não aquece", "Reparada"), (processo.Estado, processo.Fechado, processo.DescricaoProblema, processo.Observacoes));
            // The opening is asserted at 08:59 although SRVHRI is 0900; the close comes from
            // SRVDTF and SRVHRF.
            Assert.Equal(new DateTime(2025, 3, 1, 8, 59, 0), processo.DataHoraAbertura);
            Assert.Equal(new DateTime(2025, 3, 1, 11, 0, 0), processo.DataHoraFecho);

            StpBEAnexo anexo = Erp.ServicosTecnicos.Anexos.Edita(processo.ID).Single();
            Assert.Equal((1, Path.Combine(sToPC, "2025_SRVX.A1_4_1.jpg"), "utilizador"), ((int)anexo.NumLinha, anexo.Ficheiro, anexo.Login));

            StpBEIntervencao intervencao = Erp.ServicosTecnicos.Intervencoes.EditaNumero(processo.ID, 1);
            Assert.Equal(("MAN", "T1", "0", "Trocado o queimador", "EUR"), (intervencao.TipoIntervencao, intervencao.Tecnico, intervencao.Estado, intervencao.DescricaoResposta, intervencao.Moeda));
            Assert.Equal((60, 90), ((int)intervencao.Duracao, (int)intervencao.DuracaoReal));
            Assert.Equal(new DateTime(2025, 3, 1, 9, 0, 0), intervencao.DataHoraInicio);
            Assert.Equal(new DateTime(2025, 3, 1, 10, 30, 0), intervencao.DataHoraFim);
        }

        [Fact]
        public void pServicos_IntervencaoDeUtilizadorDesconhecidoRecusaEDesfazTudo()
        {
            Erp.Base.Clientes.Actualiza(new BasBE100.BasBECliente { Cliente = "C1" });
            Directory.CreateDirectory(sToPC);
            // The second Acl field names a user, VND9, that the ERP does not know.
            DataRow[] dtSIT = Linhas("SIT", new[] { "SITLIN=1", "SITACL=" + Acl("", "VND9"), "SITDTI=20250301", "SITHRI=0900" });

            Assert.False(cPrimavera.pServicos(Servico(), Equipamento(), dtSIT, null, null, drVendedor, null, sVersao, iTerminal, out string sMsg));

            Assert.Equal("Utilizador VND9 não encontrado", sMsg);
            // No equipment and no process remain, so the work done before the intervention failed
            // must be undone.
            Assert.Empty(Erp.ServicosTecnicos.Objectos.Todos);
            Assert.Empty(Erp.ServicosTecnicos.Processos.Todos);
        }

        [Fact]
        public void pDocDespesa_RecusaPorNaoEstarImplementadoSemDesfazerATransaccaoDoChamador()
        {
            // The test opens its own transaction and adds a client in it; the client still
            // existing after the refusal shows pDocDespesa leaves the caller's transaction alone.
            Erp.IniciaTransaccao();
            Erp.Base.Clientes.Actualiza(new BasBE100.BasBECliente { Cliente = "C1" });
            Assert.False(cPrimavera.pDocDespesa(null, drVendedor, null, sVersao, out string sMsg));
            Assert.Equal("Integração de depesas ainda não está implementado", sMsg);
            Assert.True(Erp.Base.Clientes.Existe("C1"));
        }
    }
}
