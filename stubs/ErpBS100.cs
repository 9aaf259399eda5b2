// Stand-in for the ERP's API (a host program, not rebuilt): the ERP session, the companies it
// opens and the engines' shared record keeping. A company's records live in memory for the
// process; Consulta runs on the company's own in-memory SQLite database, which holds the ERP's
// query tables that src reads (empty but for the sales document types), and each record read back
// carries every user field that the company defines for its type.
namespace ErpBS100
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using Microsoft.Data.Sqlite;
    using StdBE100;

    /// <summary>The data of one company: records by table and key, user fields by record type, and its query database.</summary>
    public class ErpBSEmpresa
    {
        public readonly string Codigo;
        public readonly SqliteConnection BaseDados;
        public string MoedaBase = "EUR";
        internal Dictionary<string, Dictionary<string, StdBERegisto>> Tabelas = new Dictionary<string, Dictionary<string, StdBERegisto>>();
        private Dictionary<string, Dictionary<string, StdBERegisto>> Inicial;
        private readonly Dictionary<Type, List<StdBECampo>> CamposUtilizador = new Dictionary<Type, List<StdBECampo>>();

        public ErpBSEmpresa(string sCodigo)
        {
            Codigo = sCodigo;
            BaseDados = new SqliteConnection("Data Source=:memory:");
            BaseDados.Open();
            ExecutaSql("CREATE TABLE DocumentosVenda (Documento TEXT, SAFTTipoDocumento TEXT);" +
                "CREATE TABLE ArtigoArmazem (Artigo TEXT, Armazem TEXT, Lote TEXT, StkActual REAL);" +
                "CREATE TABLE Clientes (Cliente TEXT, TotalDeb REAL, EncomendasPendentes REAL);" +
                "CREATE TABLE Moedas (Moeda TEXT, Venda REAL);" +
                "CREATE TABLE Pendentes (Entidade TEXT, TipoEntidade TEXT, ValorPendente REAL, Cambio REAL, DataVenc TEXT);" +
                "CREATE TABLE STP_Processos (ID TEXT);" +
                "CREATE TABLE STP_Intervencoes (ID TEXT, ProcessoID TEXT);" +
                "CREATE TABLE STP_ArtigosIntervencao (IntervencaoID TEXT, LinhaStkID TEXT, NumLinha INTEGER);");
        }

        /// <summary>Runs SQL, with its named parameters, on the company's query database.</summary>
        public void ExecutaSql(string sSql, params (string sNome, object valor)[] parametros)
        {
            using (SqliteCommand comando = BaseDados.CreateCommand())
            {
                comando.CommandText = sSql;
                foreach ((string sNome, object valor) in parametros) comando.Parameters.AddWithValue(sNome, valor ?? DBNull.Value);
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>Adds a user field to the records of type T, as the ERP's administrator adds a column to its table.</summary>
        public void DefineCampoUtil<T>(string sNome, StdBETipos.EnumTipoCampo tipo) where T : StdBERegisto
        {
            if (!CamposUtilizador.TryGetValue(typeof(T), out List<StdBECampo> campos))
                CamposUtilizador[typeof(T)] = campos = new List<StdBECampo>();
            campos.Add(new StdBECampo { Nome = sNome, Tipo = tipo });
        }

        /// <summary>Gives the record, and each record of its collections, every user field of its type: empty where none is stored.</summary>
        internal void CompletaCamposUtil(StdBERegisto registo)
        {
            if (CamposUtilizador.TryGetValue(registo.GetType(), out List<StdBECampo> campos))
                foreach (StdBECampo campo in campos)
                    if (!registo.CamposUtil.Any(c => c.Nome == campo.Nome))
                        registo.CamposUtil.Insere(new StdBECampo { Nome = campo.Nome, Tipo = campo.Tipo, Valor = "" });
            foreach (PropertyInfo propriedade in registo.GetType().GetProperties())
                if (propriedade.GetIndexParameters().Length == 0 && propriedade.PropertyType != typeof(StdBECampos) && propriedade.GetValue(registo) is IEnumerable<StdBERegisto> linhas)
                    foreach (StdBERegisto linha in linhas)
                        CompletaCamposUtil(linha);
        }

        internal Dictionary<string, StdBERegisto> Tabela(string sTabela)
        {
            if (!Tabelas.TryGetValue(sTabela, out Dictionary<string, StdBERegisto> tabela))
                Tabelas[sTabela] = tabela = new Dictionary<string, StdBERegisto>();
            return tabela;
        }

        private static Dictionary<string, Dictionary<string, StdBERegisto>> Copia(Dictionary<string, Dictionary<string, StdBERegisto>> tabelas)
        {
            return tabelas.ToDictionary(t => t.Key, t => t.Value.ToDictionary(r => r.Key, r => (StdBERegisto)r.Value.Clona()));
        }

        internal void IniciaTransaccao() { Inicial = Copia(Tabelas); }
        internal void TerminaTransaccao() { Inicial = null; }

        internal void DesfazTransaccao()
        {
            if (Inicial == null) return;
            Tabelas = Inicial;
            Inicial = null;
        }
    }

    public class ErpBS
    {
        private static readonly Dictionary<string, ErpBSEmpresa> Empresas = new Dictionary<string, ErpBSEmpresa>();
        internal ErpBSEmpresa Empresa;

        public readonly IBasBS100.BasBS Base;
        public readonly IVndBS100.VndBS Vendas;
        public readonly ICmpBS100.CmpBS Compras;
        public readonly IInvBS100.InvBS Inventario;
        public readonly ICrmBS100.CrmBS CRM;
        public readonly ICctBS100.CctBS PagamentosRecebimentos;
        public readonly ITesBS100.TesBS Tesouraria;
        public readonly IStpBS100.StpBS ServicosTecnicos;
        public readonly ErpBSContexto Contexto;
        public readonly StdPlatBS100.StdBSInterfPub DSO = new StdPlatBS100.StdBSInterfPub();

        public ErpBS()
        {
            Base = new IBasBS100.BasBS(this);
            Vendas = new IVndBS100.VndBS(this);
            Compras = new ICmpBS100.CmpBS(this);
            Inventario = new IInvBS100.InvBS(this);
            CRM = new ICrmBS100.CrmBS(this);
            PagamentosRecebimentos = new ICctBS100.CctBS(this);
            Tesouraria = new ITesBS100.TesBS(this);
            ServicosTecnicos = new IStpBS100.StpBS(this);
            Contexto = new ErpBSContexto(this);
        }

        /// <summary>Makes (or makes anew, empty) the company that AbreEmpresaTrabalho opens.</summary>
        public static ErpBSEmpresa CriaEmpresa(string sEmpresa)
        {
            if (Empresas.TryGetValue(sEmpresa, out ErpBSEmpresa antiga)) antiga.BaseDados.Dispose();
            return Empresas[sEmpresa] = new ErpBSEmpresa(sEmpresa);
        }

        /// <summary>
        /// This stub ignores the platform type, user, password, connection type, transaction and
        /// instance, and only looks up a company made earlier by CriaEmpresa, whereas the ERP opens
        /// the company's database and checks the user's credentials.
        /// </summary>
        public void AbreEmpresaTrabalho(StdBETipos.EnumTipoPlataforma tipoPlataforma, string sEmpresa, string sUtilizador, string sPassword, StdBETipos.EmunTipoLigacao tipoLigacao, StdBETransaccao objTrans, string sInstancia, bool bPlataforma)
        {
            if (string.IsNullOrEmpty(sEmpresa) || !Empresas.TryGetValue(sEmpresa, out Empresa))
                throw new Exception("A empresa '" + sEmpresa + "' não existe.");
        }

        public void FechaEmpresaTrabalho() { Empresa = null; }

        /// <summary>
        /// A transaction here is a cloned snapshot of the company's in-memory records, not a
        /// database transaction as in the ERP: DesfazTransaccao restores that snapshot, SQL run on
        /// the query database is not undone, and a second IniciaTransaccao replaces the first
        /// snapshot.
        /// </summary>
        public void IniciaTransaccao() { Empresa.IniciaTransaccao(); }
        public void TerminaTransaccao() { Empresa.TerminaTransaccao(); }
        public void DesfazTransaccao() { Empresa.DesfazTransaccao(); }

        /// <summary>
        /// This stub runs the query on its SQLite database rather than on the ERP's SQL Server one:
        /// only WITH (NOLOCK), ISNULL, GETDATE() and DATEDIFF(DAY, ...) are rewritten, so any other
        /// T-SQL reaches SQLite unchanged, and integers come back as int where they fit, otherwise
        /// as long.
        /// </summary>
        public StdBELista Consulta(string sSql)
        {
            sSql = Regex.Replace(sSql, @"WITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
            sSql = Regex.Replace(sSql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            sSql = Regex.Replace(sSql, @"\bGETDATE\s*\(\s*\)", "datetime('now')", RegexOptions.IgnoreCase);
            sSql = Regex.Replace(sSql, @"\bDATEDIFF\s*\(\s*DAY\s*,\s*([^,]+?)\s*,\s*([^)]+?\)?)\s*\)", "CAST(julianday($2) - julianday($1) AS INTEGER)", RegexOptions.IgnoreCase);
            using (SqliteCommand comando = Empresa.BaseDados.CreateCommand())
            {
                comando.CommandText = sSql;
                DataTable tabela = new DataTable();
                using (SqliteDataReader leitor = comando.ExecuteReader())
                {
                    for (int i = 0; i < leitor.FieldCount; i++) tabela.Columns.Add(leitor.GetName(i), typeof(object));
                    while (leitor.Read())
                    {
                        object[] valores = new object[leitor.FieldCount];
                        leitor.GetValues(valores);
                        for (int i = 0; i < valores.Length; i++)
                            if (valores[i] is long l && l >= int.MinValue && l <= int.MaxValue) valores[i] = (int)l;
                        tabela.Rows.Add(valores);
                    }
                }
                return new StdBELista(tabela);
            }
        }
    }

    public class ErpBSContexto
    {
        private readonly ErpBS Erp;

        public ErpBSContexto(ErpBS erp) { Erp = erp; }

        public string MoedaBase { get { return Erp.Empresa.MoedaBase; } }
    }

    /// <summary>An engine's records of one type, kept under the key that its callers use.</summary>
    public class ErpBSMotor<T> where T : StdBERegisto
    {
        protected readonly ErpBS Erp;
        protected readonly string Nome;
        private readonly Func<T, object[]> Chave;

        public ErpBSMotor(ErpBS erp, string sNome, Func<T, object[]> chave)
        {
            Erp = erp;
            Nome = sNome;
            Chave = chave;
        }

        protected Dictionary<string, StdBERegisto> Registos { get { return Erp.Empresa.Tabela(Nome); } }

        protected static string ChaveDe(object[] partes)
        {
            return string.Join("|", partes.Select(p => Convert.ToString(p, System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant()));
        }

        protected T Le(params object[] chave)
        {
            return Registos.TryGetValue(ChaveDe(chave), out StdBERegisto registo) ? (T)registo : null;
        }

        public IEnumerable<T> Todos { get { return Registos.Values.Cast<T>(); } }

        public bool Existe(params object[] chave) { return Le(chave) != null; }

        public T Edita(params object[] chave)
        {
            return Copia(Le(chave));
        }

        /// <summary>A copy of a stored record, as the ERP reads it back: with every user field of its type.</summary>
        protected T Copia(T registo)
        {
            if (registo == null) return null;
            T copia = (T)registo.Clona();
            Erp.Empresa.CompletaCamposUtil(copia);
            return copia;
        }

        public void Actualiza(T registo)
        {
            Registos[ChaveDe(Chave(registo))] = (T)registo.Clona();
        }

        /// <summary>The named property of the stored record; the last argument names it.</summary>
        public dynamic DaValorAtributo(params object[] argumentos)
        {
            T registo = Le(argumentos.Take(argumentos.Length - 1).ToArray());
            PropertyInfo propriedade = registo?.GetType().GetProperty(argumentos.Last().ToString(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return propriedade?.GetValue(registo);
        }
    }
}

namespace StdPlatBS100
{
    using System;

    public class StdBSInterfPub
    {
        public readonly StdPlatBS Plat = new StdPlatBS();
    }

    public class StdPlatBS
    {
        public readonly StdBSFuncoesGlobais FuncoesGlobais = new StdBSFuncoesGlobais();
    }

    public class StdBSFuncoesGlobais
    {
        public string CriaGuid(bool bComChavetas)
        {
            return Guid.NewGuid().ToString();
        }
    }
}
