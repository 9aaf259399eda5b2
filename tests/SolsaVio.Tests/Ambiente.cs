/*
 * Base class for the integration tests. Its constructor makes a temporary folder, points the
 * static cDatabase settings at a SQLite back-office file there, writes parameters and a user row,
 * creates the company, starts the API and opens this class's ErpBS on the same company. The
 * settings come first because every helper writes through cDatabase. Dispose stops the API and
 * removes the folder. The helpers seed parameters, field maps and document types and build the
 * DataRows that tests pass to cPrimavera. Test parallelization is off for the assembly, since
 * cDatabase's settings are static and shared by every test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ErpBS100;
using MSSDatabase;
using StdBE100;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolsaVio.Tests
{
    /// <summary>
    /// Each test gets a fresh back-office database and a fresh stand-in company, with the session
    /// opened by cPrimavera.pInitAPI, and its own ErpBS on that company to seed and read back.
    /// </summary>
    public abstract class Ambiente : IDisposable
    {
        /// <summary>
        /// Used both as the CFGEmpresa parameter and as the company created and opened, so the
        /// app's session and Erp name one company.
        /// </summary>
        protected const string sEmpresa = "DEMO";
        /// <summary>
        /// Written into every field map by Mapa and passed by the tests to the cPrimavera calls, so
        /// the maps and the calls name the same version.
        /// </summary>
        protected const string sVersao = "10";
        protected readonly ErpBSEmpresa Empresa;
        protected readonly ErpBS Erp = new ErpBS();
        protected readonly string sPasta;
        /// <summary>
        /// The row as read back from BOERPMSUSR, so it carries every column of the table, not just
        /// the inserted ones.
        /// </summary>
        protected DataRow drVendedor;

        /// <summary>
        /// Keyed by the table prefix that Linhas takes; each value is one space-separated list. A
        /// table missing here still works, with only the columns a test names.
        /// </summary>
        private static readonly Dictionary<string, string> Colunas = new Dictionary<string, string>
        {
            { "CLI", "CLIACL CLICOD CLICPT CLICVD CLIDTC CLIEML CLIFAX CLIHRC CLILOC CLIMOR CLINCT CLINM2 CLINOM CLIOBS CLIPAI CLIPRC CLIREQ CLITDC CLITEL CLITIP CLITLM CLIZON" },
            { "LCE", "LCECOD LCECPT LCELCE LCELOC LCEMOR LCEPAI LCETEL" },
            { "CNT", "CNTACL CNTANI CNTCID CNTCLI CNTCRG CNTEML CNTFAX CNTHOB CNTNOM CNTOBS CNTTEL CNTTLM" },
            { "DCC", "DCCACL DCCANU DCCARD DCCARO DCCCLI DCCCPT DCCCVD DCCDCG DCCDPP DCCDTA DCCDTD DCCDTE DCCDTV DCCECP DCCEGC DCCELO DCCEMO DCCEPA DCCHOR DCCHRD DCCI1V DCCI2V DCCI3V DCCLCE DCCLOC DCCMOR DCCMTA DCCNCT DCCNDC DCCNGC DCCNOM DCCOBS DCCPAI DCCRQC DCCSER DCCSGC DCCSIG DCCSIV DCCTDC DCCTIP DCCTPD DCCTX1 DCCTX2 DCCTX3 DCCTX4 DCCVDC DCCVIA DCCVIV DCCVLI" },
            { "DCL", "DCLACL DCLACP DCLALT DCLART DCLCMP DCLDSA DCLDTE DCLEXR DCLI1V DCLI2V DCLI3V DCLIVA DCLIVI DCLLGR DCLLIN DCLNDC DCLOBS DCLOLN DCLOND DCLOSR DCLOTP DCLPES DCLPRU DCLQT2 DCLQTD DCLQTM DCLSER DCLTCL DCLTD2 DCLTD3 DCLTDC DCLTPD DCLTXI DCLUN2 DCLUND DCLVD1 DCLVLD" },
            { "DCT", "DCTEXR DCTTPD DCTSER DCTNDC DCTLIN DCTDTL DCTDVL DCTLOT DCTNSR DCTOBS" },
            { "DCP", "DCPTIP DCPVLD DCPVLC DCPVLO DCPBAN DCPNMC DCPDTC" },
            { "RCC", "RCCACL RCCANU RCCCLI RCCDTA RCCNDC RCCSER RCCTPD RCCTXD RCCVLD RCCVLR" },
            { "RCL", "RCLACL RCLDON RCLDOS RCLDOT RCLVLR" },
            { "RCP", "RCPTIP RCPVLD RCPVLC RCPVLO RCPBAN RCPNMC RCPDTC" },
            { "RTV", "RTVACL RTVCLI RTVDSC RTVDTV RTVGP1 RTVGP2 RTVHRV RTVTPV" },
            { "AGD", "AGDACL AGDCLI AGDDSC AGDDTF AGDDTI AGDHRF AGDHRI AGDOBS AGDPRS AGDSTP AGDSTS AGDTIP" },
            { "SRV", "SRVANU SRVCLI SRVCNM SRVCPT SRVCTL SRVDPB SRVDTF SRVDTI SRVDTR SRVEXR SRVHRF SRVHRI SRVHRR SRVLOC SRVMOR SRVNDC SRVRPT SRVSER SRVSNA SRVSTP SRVSTS" },
            { "SEQ", "SEQEDI SEQEDS SEQEQP SEQESN SEQNDS SEQUDS" },
            { "SIT", "SITACL SITDTF SITDTI SITEXR SITHRF SITHRI SITLIN SITNDC SITRLI SITSER" },
            { "SMT", "SMTACL SMTART SMTEXR SMTLEQ SMTLIN SMTNDC SMTPUN SMTQT2 SMTSER SMTTD1 SMTTPL SMTUN2" },
            { "SLN", "SLNLOT SLNNSR" },
        };

        protected Ambiente()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test instance gets its
            // own folder.
            sPasta = Path.Combine(Path.GetTempPath(), "solsavio_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sPasta);
            cDatabase.sBODatabase = Path.Combine(sPasta, "backoffice.db");
            cDatabase.SyncroPath = sPasta;
            cDatabase.sUser = "VND1";
            cDatabase.sSalesMan = "1";
            Parametro("CFGEmpresa", sEmpresa);
            Parametro("CFGToPCUserName", "utilizador");
            Parametro("CFGToPCPassword", "segredo");
            // Ties app user VND1 to ERP user utilizador and salesman 1, matching sUser and
            // sSalesMan above; CX, BCO and LT fill the three account columns.
            cDatabase.RunQuery("INSERT INTO BOERPMSUSR (USRUSR, USRUtilizador, USRVND, USRACL, USRTecnico, USRContaNumer, USRContaCheque, USRContaOutros) VALUES (@usr, @utilizador, @vnd, @acl, @tecnico, @caixa, @banco, @outros)",
                ("@usr", "VND1"), ("@utilizador", "utilizador"), ("@vnd", "1"), ("@acl", ""), ("@tecnico", "T1"), ("@caixa", "CX"), ("@banco", "BCO"), ("@outros", "LT"));
            // Rows[0] expects the row just inserted to come first in the new database.
            drVendedor = cDatabase.RunQuery("SELECT * FROM BOERPMSUSR").Rows[0];
            Empresa = ErpBS.CriaEmpresa(sEmpresa);
            // A failed start fails the test's construction with the message pInitAPI gave.
            Assert.True(cPrimavera.pInitAPI(out string sMsg), sMsg);
            // Uses the same user and password as the CFGToPC parameters, on the company
            // CriaEmpresa made.
            Erp.AbreEmpresaTrabalho(StdBETipos.EnumTipoPlataforma.tpEmpresarial, sEmpresa, "utilizador", "segredo", StdBETipos.EmunTipoLigacao.OLE, null, "DEFAULT", true);
        }

        public void Dispose()
        {
            // Pooled SQLite connections can keep the database file open, which would make deleting
            // the folder fail, so the pools are cleared first.
            cPrimavera.pDisposeAPI();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(sPasta, true);
        }

        protected static void Parametro(string sChave, string sValor)
        {
            // INSERT OR REPLACE is SQLite's replace on a key conflict, so a test can reset a
            // parameter the constructor set if PARKey is a unique key.
            cDatabase.RunQuery("INSERT OR REPLACE INTO BOParameters (PARKey, PARValue) VALUES (@chave, @valor)", ("@chave", sChave), ("@valor", sValor));
        }

        protected static void Mapa(string sTabela, int iLinha, string sCampo, string sDestino)
        {
            // sCampo is the app column and sDestino the ERP field as "Table.Field", as in DCCTX1
            // to CabecCompras.CDU_Obra; iLinha becomes the row id.
            cDatabase.RunQuery("INSERT INTO BOERPFieldMaps (FMTableID, FMNSQL, FMFldRowId, FMDefValue, FMVersion, FMField) VALUES (@tabela, 11, @linha, @destino, @versao, @campo)",
                ("@tabela", sTabela), ("@linha", iLinha), ("@destino", sDestino), ("@versao", sVersao), ("@campo", sCampo));
        }

        protected static void TipoDocumento(string sCodigo, string sVndCli = "C", string sDirection = "", string sArmazem = "", string sCateg = "1", string sEstado = "")
        {
            // A call with only a code gives a type with DOCVndCli "C" and category "1"; DOCImprime
            // is always '0'.
            cDatabase.RunQuery("INSERT INTO BOERPDocuments (DOCCode, DOCVndCli, DOCDirection, DOCArmazem, DOCImprime, DOCCateg, DOCEstado) VALUES (@codigo, @vndcli, @direction, @armazem, '0', @categ, @estado)",
                ("@codigo", sCodigo), ("@vndcli", sVndCli), ("@direction", sDirection), ("@armazem", sArmazem), ("@categ", sCateg), ("@estado", sEstado));
        }

        /// <summary>Rows of an app table: every column that src/ reads, "" unless given as "COLUNA=valor".</summary>
        protected static DataRow[] Linhas(string sTabela, params string[][] linhas)
        {
            DataTable tabela = new DataTable(sTabela);
            // Names come from Colunas, then from each field of each row, cut at its first '=';
            // Distinct drops repeats. Linhas("SLN", new[] { "SLNLOT=L1", "X=a=b" }) has columns
            // SLNLOT, SLNNSR and X, and its row holds L1, "" and "a=b". A field without '='
            // throws.
            IEnumerable<string> nomes = (Colunas.TryGetValue(sTabela, out string sColunas) ? sColunas.Split(' ') : new string[0])
                .Concat(linhas.SelectMany(l => l).Select(c => c.Substring(0, c.IndexOf('='))));
            foreach (string sNome in nomes.Distinct()) tabela.Columns.Add(sNome, typeof(string)).DefaultValue = "";
            foreach (string[] campos in linhas)
            {
                DataRow linha = tabela.NewRow();
                // Fields are set in order, so a later one with the same name overwrites an earlier
                // one; the test helpers override their defaults this way.
                foreach (string sCampo in campos) linha[sCampo.Substring(0, sCampo.IndexOf('='))] = sCampo.Substring(sCampo.IndexOf('=') + 1);
                tabela.Rows.Add(linha);
            }
            // All rows share one DataTable, so [0].Table gives the whole table.
            return tabela.Rows.Cast<DataRow>().ToArray();
        }

        protected static DataRow Linha(string sTabela, params string[] campos)
        {
            // A string[] fills the params string[][] as one element, so campos makes exactly one
            // row.
            return Linhas(sTabela, campos)[0];
        }

        protected static string Acl(params string[] campos)
        {
            return string.Join(MSSDUtils.cStrings.sMSSSEPACL.ToString(), campos);
        }
    }
}
