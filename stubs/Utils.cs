// Small working replacement for the maker's utility libraries: text and conversion helpers,
// decryption, the back-office database (a SQLite file with parameters, salesmen, field maps,
// document types and config values) and the driver that reads it. Each library is reached under
// both of its names (MSS… and LORREVEX…), through one implementation and one state.
namespace MSSDUtils
{
    using System;
    using System.Globalization;
    using System.Security.Cryptography;
    using System.Text;

    public static class cMSSDConstants
    {
    }

    public static class cStrings
    {
        public static readonly char sMSSSEPACL = '|';
        public static readonly char sMSSETX = '\u0003';

        public static string sysExtractString(string sTexto, int iCampo, char cSeparador)
        {
            return sysExtractString(sTexto, iCampo, cSeparador.ToString());
        }

        public static string sysExtractString(string sTexto, int iCampo, string sSeparador)
        {
            string[] campos = (sTexto ?? "").Split(new[] { sSeparador }, StringSplitOptions.None);
            return iCampo >= 1 && iCampo <= campos.Length ? campos[iCampo - 1] : "";
        }

        public static string sysLeft(string sTexto, int iTamanho)
        {
            sTexto = sTexto ?? "";
            return sTexto.Substring(0, Math.Max(0, Math.Min(iTamanho, sTexto.Length)));
        }

        public static string sysRight(string sTexto, int iTamanho)
        {
            sTexto = sTexto ?? "";
            iTamanho = Math.Max(0, Math.Min(iTamanho, sTexto.Length));
            return sTexto.Substring(sTexto.Length - iTamanho);
        }

        public static string sysMiddle(string sTexto, int iInicio, int iTamanho = int.MaxValue)
        {
            sTexto = sTexto ?? "";
            if (iInicio < 0 || iInicio >= sTexto.Length) return "";
            return sTexto.Substring(iInicio, (int)Math.Min((long)iTamanho, sTexto.Length - iInicio));
        }

        public static string sysQuotedStr(string sTexto)
        {
            return "'" + (sTexto ?? "").Replace("'", "''") + "'";
        }
    }

    public static class cConversions
    {
        public static int sysStringToInt(string sTexto)
        {
            return int.TryParse(sTexto, NumberStyles.Integer, CultureInfo.InvariantCulture, out int iValor) ? iValor : 0;
        }

        public static double sysStringToDouble(string sTexto)
        {
            return double.TryParse(sTexto, NumberStyles.Float, CultureInfo.InvariantCulture, out double dValor) ? dValor : 0;
        }

        public static decimal sysStringToDecimal(string sTexto)
        {
            return decimal.TryParse(sTexto, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal dValor) ? dValor : 0;
        }

        public static DateTime sysMSSDateToDateTime(string sData)
        {
            return DateTime.TryParseExact(cStrings.sysLeft(sData, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dData) ? dData : DateTime.MinValue;
        }

        /// <summary>"yyyyMMdd" followed by a time HHmm or HHmmss; digits past the seconds are ignored.</summary>
        public static DateTime sysMSSDateTimeToDateTime(string sDataHora)
        {
            DateTime dData = sysMSSDateToDateTime(sDataHora);
            string sHora = cStrings.sysMiddle(sDataHora, 8);
            if (dData == DateTime.MinValue || sHora.Length < 4) return dData;
            string sFormato = sHora.Length >= 6 ? "HHmmss" : "HHmm";
            return DateTime.TryParseExact(cStrings.sysLeft(sHora, sFormato.Length), sFormato, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dHora)
                ? dData.Add(dHora.TimeOfDay) : DateTime.MinValue;
        }

        public static DateTime sysLORREVEXDateToDateTime(string sData) { return sysMSSDateToDateTime(sData); }

        public static DateTime sysLORREVEXDateTimeToDateTime(string sDataHora) { return sysMSSDateTimeToDateTime(sDataHora); }

        public static string sysDateToMSSDate(DateTime dData)
        {
            return dData == DateTime.MinValue ? "" : dData.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }
    }

    public static class cEncryption
    {
        /// <summary>AES-CBC over base64 text (IV first), with a key derived from the password and the key.</summary>
        public static void Decrypt_LORREVEX(string sTexto, string sPassword, string sChave, out string sTextoPlano, out string sMsg)
        {
            sTextoPlano = "";
            sMsg = "";
            try
            {
                byte[] dados = Convert.FromBase64String(sTexto);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(sPassword ?? ""), Encoding.UTF8.GetBytes(sChave ?? ""), 10000, HashAlgorithmName.SHA256, 32);
                    byte[] iv = new byte[16];
                    Array.Copy(dados, iv, 16);
                    aes.IV = iv;
                    using (ICryptoTransform decifra = aes.CreateDecryptor())
                        sTextoPlano = Encoding.UTF8.GetString(decifra.TransformFinalBlock(dados, 16, dados.Length - 16));
                }
            }
            catch (Exception ex)
            {
                sMsg = "Erro ao desencriptar: " + ex.Message;
            }
        }
    }
}

namespace MSSDatabase
{
    using System;
    using System.Data;
    using Microsoft.Data.Sqlite;

    public class cDatabase
    {
        public enum ERPs { Processman = 1, Primavera_V10 = 11 }

        public static string sUser = "";
        public static string sSalesMan = "";
        public static string sEncryptionPassword = "";
        public static string SyncroPath = "";
        /// <summary>The back-office database: a SQLite file.</summary>
        public static string sBODatabase = "";

        private const string sEsquema =
            "CREATE TABLE IF NOT EXISTS BOParameters (PARKey TEXT PRIMARY KEY, PARValue TEXT);" +
            "CREATE TABLE IF NOT EXISTS BOERPMSUSR (USRUSR TEXT PRIMARY KEY, USRUtilizador TEXT, USRVND TEXT, USRACL TEXT, USRTecnico TEXT, USRContaNumer TEXT, USRContaCheque TEXT, USRContaOutros TEXT);" +
            "CREATE TABLE IF NOT EXISTS BOERPFieldMaps (FMTableID TEXT, FMNSQL INTEGER, FMFldRowId INTEGER, FMDefValue TEXT, FMVersion TEXT, FMField TEXT);" +
            "CREATE TABLE IF NOT EXISTS BOERPDocuments (DOCCode TEXT PRIMARY KEY, DOCVndCli TEXT, DOCDirection TEXT, DOCArmazem TEXT, DOCImprime TEXT, DOCCateg TEXT, DOCEstado TEXT);" +
            "CREATE TABLE IF NOT EXISTS BOConfig (CFGSection TEXT, CFGKey TEXT, CFGValue TEXT, PRIMARY KEY (CFGSection, CFGKey));";

        public static SqliteConnection AbreLigacao()
        {
            SqliteConnection ligacao = new SqliteConnection("Data Source=" + sBODatabase);
            ligacao.Open();
            using (SqliteCommand comando = new SqliteCommand(sEsquema, ligacao))
                comando.ExecuteNonQuery();
            return ligacao;
        }

        public static DataTable RunQuery(string sSql, params (string, object)[] parametros)
        {
            using (SqliteConnection ligacao = AbreLigacao())
            using (SqliteCommand comando = new SqliteCommand(sSql, ligacao))
            {
                foreach ((string sNome, object valor) in parametros)
                    comando.Parameters.AddWithValue(sNome, valor ?? DBNull.Value);
                DataTable tabela = new DataTable();
                using (SqliteDataReader leitor = comando.ExecuteReader())
                    tabela.Load(leitor);
                return tabela;
            }
        }

        /// <summary>Keys compare as the back office's SQL Server compares them: trailing blanks and letter case aside.</summary>
        public static string pGetParValue(string sChave)
        {
            DataTable tabela = RunQuery("SELECT PARValue FROM BOParameters WHERE RTRIM(PARKey) = RTRIM(@chave) COLLATE NOCASE", ("@chave", sChave));
            return tabela.Rows.Count > 0 ? tabela.Rows[0][0].ToString() : "";
        }

        public static DataTable BO_RunQryWithResult(string sSql, out string sMsg)
        {
            sMsg = "";
            try
            {
                return RunQuery(sSql);
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return null;
            }
        }
    }
}

namespace LORREVEXDatabase
{
    public class cDatabase : MSSDatabase.cDatabase
    {
    }
}

namespace MSSDriver
{
    using System;
    using System.Data;
    using System.Linq;
    using MSSDatabase;

    public class cDriver
    {
        public static DataTable dtSalesmen;
        public static DataTable dtFieldMaps;

        public static void pLoadSalesmanSync(out string sMsg)
        {
            dtSalesmen = cDatabase.BO_RunQryWithResult("SELECT * FROM BOERPMSUSR", out sMsg);
        }

        public static void pLoadFieldMaps(string sVersion, cDatabase.ERPs erp, bool bReload)
        {
            if (dtFieldMaps != null && !bReload) return;
            dtFieldMaps = cDatabase.RunQuery("SELECT * FROM BOERPFieldMaps WHERE FMVersion = @versao AND FMNSQL = @erp ORDER BY FMFldRowId",
                ("@versao", sVersion), ("@erp", (int)erp));
        }

        public static DataRow[] pGetCamposUtilizadorTable(string sTable, out string sMsg)
        {
            sMsg = "";
            if (dtFieldMaps == null)
            {
                sMsg = "Os mapeamentos de campos não foram carregados";
                return null;
            }
            return dtFieldMaps.Rows.Cast<DataRow>().Where(r => r["FMTableID"].ToString() == sTable).ToArray();
        }

        public static string pGetMSSField(DataRow drMap, string sTable)
        {
            return drMap["FMField"].ToString();
        }

        public static DataRow pGetDocumentByMSSCode(string sCodigo, out string sMsg)
        {
            sMsg = "";
            DataTable tabela = cDatabase.RunQuery("SELECT * FROM BOERPDocuments WHERE DOCCode = @codigo", ("@codigo", sCodigo));
            if (tabela.Rows.Count > 0) return tabela.Rows[0];
            sMsg = "Tipo de documento " + sCodigo + " não existe";
            return null;
        }

        public static DataRow pGetDocumentByLORREVEXCode(string sCodigo, out string sMsg)
        {
            return pGetDocumentByMSSCode(sCodigo, out sMsg);
        }

        public static string pGetBOConfigValue(string sSection, string sKey)
        {
            DataTable tabela = cDatabase.RunQuery("SELECT CFGValue FROM BOConfig WHERE CFGSection = @seccao AND CFGKey = @chave", ("@seccao", sSection), ("@chave", sKey));
            return tabela.Rows.Count > 0 ? tabela.Rows[0][0].ToString() : "";
        }
    }
}

namespace LORREVEXDriver
{
    using System.Data;

    public class cDriver : MSSDriver.cDriver
    {
        public static new DataRow pGetDocumentByLORREVEXCode(string sCodigo, out string sMsg)
        {
            return MSSDriver.cDriver.pGetDocumentByMSSCode(sCodigo, out sMsg);
        }
    }
}

namespace SQLiteUtils
{
    /// <summary>The handle of the app-side database that callers pass along.</summary>
    public class cSQLiteDatabase
    {
    }
}
