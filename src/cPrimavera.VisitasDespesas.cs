/*
 * Turns one visit row (dtRTV) into a CRM activity and saves it through PrimaveraApp inside a
 * transaction, creating the activity type first when it does not exist yet. Type descriptions come
 * from dtMTV through pGetVisitaValue, question labels from dtMVD through pGetPerguntaValue, and
 * planned start and end times from dtVIS. User-defined fields are filled by
 * PreencheCamposUtilizador. Any failure is caught, the transaction is rolled back, and the message
 * is returned in sMsg, with the bool result true only when sMsg ends empty.
 */
namespace SolsaVio
{
    using LORREVEXDatabase;
    using MSSDUtils;
    using SQLiteUtils;
    using StdBE100;
    using StdPlatBS100;
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Reflection;
    using LORREVEXDriver;

    public partial class cPrimavera
    {
        public static bool pVisitas(DataRow dtRTV, DataTable dtVIS, DataRow drCurrentSalesman, DataTable dtMVD, DataTable dtMTV, int iTerminal, cSQLiteDatabase srv_database, string sLORREVEXProductVersion, out string sMsg)
        {
            // Set only after IniciaTransaccao succeeds, so the catch rolls back only a transaction
            // that was actually started.
            bool Transacao = false;
            sMsg = "";
            try
            {
                CrmBE100.CrmBEActividade oActividade = new CrmBE100.CrmBEActividade();
                PrimaveraApp.IniciaTransaccao();
                Transacao = true;
                oActividade.EmModoEdicao = false;
                oActividade.Prioridade = "1";
                oActividade.Estado = "0";
                // A missing activity type is created on the fly; if dtMTV has no row for this code
                // and terminal, its description is saved as an empty string.
                if (!PrimaveraApp.CRM.TiposActividade.Existe(dtRTV["RTVTPV"].ToString()))
                {
                    CrmBE100.CrmBETipoActividade _TipoActividade = new CrmBE100.CrmBETipoActividade();
                    _TipoActividade.TipoActividade = dtRTV["RTVTPV"].ToString();
                    _TipoActividade.Descricao = pGetVisitaValue(dtRTV["RTVTPV"].ToString(), dtMTV, iTerminal);
                    PrimaveraApp.CRM.TiposActividade.Actualiza(_TipoActividade);
                }

                // The type is reloaded after the possible insert so its generated ID and its
                // stored description are what the activity uses.
                CrmBE100.CrmBETipoActividade TipoActividade = PrimaveraApp.CRM.TiposActividade.Edita(dtRTV["RTVTPV"].ToString());
                String IDTipoActividade = TipoActividade.ID;
                oActividade.IDTipoActividade = IDTipoActividade;
                oActividade.Resumo = TipoActividade.Descricao;

                // Column 1 of the salesman row is used both as the owner and as the creator of the
                // activity.
                string sUtilizador = drCurrentSalesman[1].ToString();
                oActividade.Utilizador = sUtilizador;
                oActividade.CriadoPor = sUtilizador;

                string sEntidade = dtRTV["RTVCLI"].ToString();
                // An empty RTVCLI leaves the activity without a main entity.
                if (sEntidade != "")
                {
                    // Field 7 of RTVACL, split by cStrings.sMSSSEPACL, picks the entity type.
                    string sTipoEntidade = cStrings.sysExtractString(dtRTV["RTVACL"].ToString(), 7, cStrings.sMSSSEPACL); //Cliente/Fornecedor

                    // Empty and "C" map to "C", "P" maps to "X", "F" stays "F"; for "P" and "F" a
                    // matching prefix is stripped, e.g. "P.123" becomes "123". Any other value
                    // leaves TipoEntidadePrincipal unset, but EntidadePrincipal is still assigned.
                    switch (sTipoEntidade)
                    {
                        case "":
                            oActividade.TipoEntidadePrincipal = "C";
                            break;
                        case "C":
                            oActividade.TipoEntidadePrincipal = "C";

                            break;
                        case "P":
                            oActividade.TipoEntidadePrincipal = "X";

                            if (sEntidade.Length >= 2 && sEntidade.Substring(0, 2).ToUpper() == "P.") sEntidade = sEntidade.Substring(2, sEntidade.Length - 2);

                            break;
                        case "F":
                            oActividade.TipoEntidadePrincipal = "F";

                            if (sEntidade.Length >= 2 && sEntidade.Substring(0, 2).ToUpper() == "F.") sEntidade = sEntidade.Substring(2, sEntidade.Length - 2);

                            break;
                        default:
                            break;
                    }

                    oActividade.EntidadePrincipal = sEntidade;




                }

                // With RTVTPV "V1" and terminal 3 the filter reads "MTVCOD = 'V1' AND MTVTER
                // IN(0,3)", matching rows for all terminals or for this one.
                string sSqlRights = "{0}COD = '{1}' AND {0}TER IN(0,{2})";
                DataRow[] oDtRightsRowSET = null;
                if (dtMTV != null) oDtRightsRowSET = dtMTV.Select(string.Format(sSqlRights, "MTV", dtRTV["RTVTPV"].ToString(), iTerminal));
                string sStart = "";
                string sEnd = "";
                // Becomes 1 whenever planned times cannot be fully taken from dtVIS, which
                // switches to the visit's own date and time.
                int icontroler = 0;
                if (oDtRightsRowSET != null && oDtRightsRowSET.Length > 0)
                {
                    // Only when column 4 of the first matching dtMTV row is "P", "N" or "F" are
                    // the planned times looked up in dtVIS.
                    if (oDtRightsRowSET[0][4].ToString() == "P" || oDtRightsRowSET[0][4].ToString() == "N" || oDtRightsRowSET[0][4].ToString() == "F")
                    {
                        string sSqlParam = "{0}CLI = '{1}'";
                        DataRow[] oDtParamRowSET = null;
                        if (dtVIS != null) oDtParamRowSET = dtVIS.Select(string.Format(sSqlParam, "VIS", dtRTV["RTVCLI"].ToString()));
                        if (oDtParamRowSET != null && oDtParamRowSET.Length > 0)
                        {
                            // Start is columns 0 and 1 joined and end is columns 2 and 3 joined;
                            // if either pair has an empty part, both values are later overwritten
                            // by the fallback.
                            if (oDtParamRowSET[0][0].ToString() != "" && oDtParamRowSET[0][1].ToString() != "")
                            {
                                sStart = oDtParamRowSET[0][0].ToString() + oDtParamRowSET[0][1].ToString();
                            }
                            else
                            {
                                icontroler = 1;
                            }

                            if (oDtParamRowSET[0][2].ToString() != "" && oDtParamRowSET[0][3].ToString() != "")
                            {
                                sEnd = oDtParamRowSET[0][2].ToString() + oDtParamRowSET[0][3].ToString();
                            }
                            else
                            {
                                icontroler = 1;
                            }
                        }
                        else
                        {
                            icontroler = 1;
                        }
                    }
                    else
                    {
                        icontroler = 1;
                    }
                }
                else
                {
                    icontroler = 1;
                }

                if (icontroler == 1)
                {
                    // Fallback: start is RTVDTV followed by RTVHRV, or by "000000" when the time
                    // is empty, and end is set equal to start.
                    sStart = dtRTV["RTVDTV"].ToString();
                    if (dtRTV["RTVHRV"].ToString() == "")
                    {
                        sStart += "000000";
                    }
                    else
                    {
                        sStart += dtRTV["RTVHRV"].ToString();
                    }

                    sEnd = sStart;
                }

                // Both strings must be in the date-time text format that
                // cConversions.sysLORREVEXDateTimeToDateTime expects.
                DateTime dStart = cConversions.sysLORREVEXDateTimeToDateTime(sStart);
                DateTime dEnd = cConversions.sysLORREVEXDateTimeToDateTime(sEnd);

                oActividade.DataInicio = dStart;
                oActividade.DataFim = dEnd;

                string sObsSign = "";
                // A non-empty RTVDSC opens the description, followed by a blank line.
                if (dtRTV["RTVDSC"].ToString() != "")
                    sObsSign = dtRTV["RTVDSC"].ToString() + Environment.NewLine + Environment.NewLine;

                string sDescricao = "";

                if (sObsSign != "") sDescricao += sObsSign;


                string RTVV = "";
                // Walks answer columns RTVV01 to RTVV50, e.g. i = 7 gives "RTVV07" and i = 12
                // gives "RTVV12"; each non-empty answer is written under its question label from
                // dtMVD.
                for (int i = 1; i <= 50; i++)
                {
                    RTVV = "RTVV";
                    if (i < 10)
                        RTVV = RTVV + "0" + i.ToString();
                    else
                        RTVV += i.ToString();

                    if (dtRTV[RTVV].ToString() != "")
                    {
                        sDescricao += pGetPerguntaValue(dtRTV["RTVTPV"].ToString(), i, dtMVD, iTerminal) + Environment.NewLine ;
                        sDescricao += dtRTV[RTVV].ToString() + Environment.NewLine + Environment.NewLine;
                    }
                    
                }


                string sGeoRefs = "";
                if (dtRTV["RTVGP1"].ToString() != "")
                    sGeoRefs += "Longitude: " + dtRTV["RTVGP1"].ToString() + Environment.NewLine;
                if (dtRTV["RTVGP2"].ToString() != "")
                    sGeoRefs += "Latitude: " + dtRTV["RTVGP2"].ToString() + Environment.NewLine;

                // Coordinates are appended only when some description text exists, so a visit with
                // coordinates alone gets an empty description.
                if (sDescricao != "" && sGeoRefs != "")
                {
                    sDescricao += Environment.NewLine + sGeoRefs;
                }

                oActividade.Descricao = sDescricao;

                StdBECampos camposUtil = new StdBECampos();
                // The activity's current user fields are passed in alongside a fresh collection
                // for PreencheCamposUtilizador to fill.
                StdBECampos camposUtil_originais = oActividade.CamposUtil;
                var propArray = oActividade.GetType().GetProperties();
                // The new collection replaces the activity's user fields only when the call
                // succeeds and added at least one item.
                if (PreencheCamposUtilizador(dtRTV, ref camposUtil, ref camposUtil_originais, oActividade, propArray, "RTV", srv_database, sLORREVEXProductVersion, out sMsg) && camposUtil.NumItens > 0)
                    oActividade.CamposUtil = camposUtil;


                // A message left by PreencheCamposUtilizador is rethrown so the catch rolls back
                // the open transaction.
                if (sMsg != "") throw new Exception(sMsg);

                PrimaveraApp.CRM.Actividades.Actualiza(oActividade);

                PrimaveraApp.TerminaTransaccao();
                // Cleared after the commit so the return value reports success.
                sMsg = "";
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                // Rollback happens only if the transaction was opened; the flag is then cleared.
                if (Transacao) PrimaveraApp.DesfazTransaccao();
                Transacao = false;
            }
            return (sMsg == "");
        }

        /// <summary>
        /// Selects dtMVD rows for visit type sCod and question number iNrPergunta, ordered by
        /// MVDLIN, and returns the MVDLBP label of the first one, or an empty string when none
        /// match.
        /// </summary>
        public static string pGetPerguntaValue(string sCod, int iNrPergunta, DataTable dtMVD, int iTerminal)
        {
            DataRow[] oDataRowArray;
            oDataRowArray = dtMVD.Select("MVDCOD = '" + sCod + "' AND MVDLIN = " + iNrPergunta.ToString(), "MVDLIN");

            if (oDataRowArray.Length > 0)
                return oDataRowArray[0]["MVDLBP"].ToString();
            return "";
           
        }

        /// <summary>
        /// Returns the description from the first row of dtMTV for visit type sCod that applies to
        /// every terminal (TER 0) or to iTerminal, as pVisitas selects it.
        /// </summary>
        public static string pGetVisitaValue(string sCod, DataTable dtMTV, int iTerminal)
        {
            DataRow[] oDataRowArray;
            oDataRowArray = dtMTV.Select(string.Format("{0}COD = '{1}' AND {0}TER IN(0,{2})", "MTV", sCod, iTerminal));
            if (oDataRowArray.Length > 0)
                return oDataRowArray[0]["MTVDSC"].ToString();
            return "";
        }

        #region Documentos de Despesa

        /// <summary>
        /// Uses the same convention as pVisitas: an exception message ends up in sMsg and the
        /// result is true only when sMsg is empty.
        /// </summary>
        public static bool pDocDespesa(DataRow dtDespesa, DataRow drCurrentSalesman, cSQLiteDatabase srv_database, string sLORREVEXProductVersion, out string sMsg)
        {
            sMsg = "";
            bool Transacao = false;
            try
            {
                throw new Exception("Integração de depesas ainda não está implementado");

            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                if (Transacao) PrimaveraApp.DesfazTransaccao();
            }
            return (sMsg == "");
        }

        #endregion




    }
}
