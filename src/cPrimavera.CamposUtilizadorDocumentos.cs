/*
 * Copies values from MSS data rows into Primavera purchase and sales documents, either onto the
 * document header or onto each of its lines, following field maps loaded through cDriver. Each
 * method loads the salesman sync and the field maps, fetches the map rows for one table, and for
 * each map row pairs an MSS column with the target named after the first dot of FMDefValue. Names
 * starting with CDU_ are written to the user-field collection CamposUtil, converted by the field's
 * Tipo. Other names are matched by reflection to a public property and converted by its CLR type
 * name. A map containing cStrings.sMSSSEPACL names several user fields at once, and the MSS value
 * is split at the same separator.
 */
using System;
using System.Linq;
using MSSDUtils;
using MSSDriver;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Security;
using System.Reflection;
using StdBE100;
using CmpBE100;
using VndBE100;
using StpBE100;
using CrmBE100;
using InvBE100;
using SQLiteUtils;

namespace SolsaVio
{
    /// <summary>
    /// Classe responsavel por realizar algumas funções Adicionais do Primavera 
    /// </summary>
    public partial class cPrimavera
    {
        /// <summary>
        /// Fills every line of a purchase document from dtlinhas. Row j feeds document line j + 1
        /// for CDU_ and multi-value targets, but property targets pick their line from the row's
        /// DCLLIN column. dtlinhas needs at least Linhas.NumItens rows in line order. Otherwise the
        /// indexer throws, and the catch turns that into a false return.
        /// </summary>
        public static bool PreencheCamposUtilizadorCMPLin(ref CmpBE100.CmpBEDocumentoCompra Pridoc, DataRow[] dtlinhas, string sTable, SQLiteUtils.cSQLiteDatabase database, string sMSSProductVersion, out string sMsg)
        {
            // sCampoMSS is the dtlinhas column for the current map row. sCampoFmap is the ERP
            // field name left after the table prefix and dot are stripped.
            string sCampoMSS = "", sCampoFmap = "";
            sMsg = "";
            // A separator count above zero selects the multi-value branch for the current map.
            int iSepara = 0;
            StdBE100.StdBECampos cdus;
            // Stays false unless map rows were found and every one was processed without an
            // exception.
            bool lret = false;

            try
            {
                //Carregar tabela de vendedores
                cDriver.pLoadSalesmanSync(out sMsg);
                // The field maps are loaded before the map rows are requested below. sMsg from
                // pLoadSalesmanSync is overwritten by the next out call, so a message from it
                // never reaches the caller.
                cDriver.pLoadFieldMaps(sMSSProductVersion, MSSDatabase.cDatabase.ERPs.Primavera_V10, true);

                // Each returned row maps one MSS column to one or more ERP targets through
                // FMDefValue. A null or empty result skips all work, and the method returns false
                // with whatever sMsg this call set.
                DataRow[] dtMapLin = cDriver.pGetCamposUtilizadorTable(sTable, out sMsg);

                // First() throws on a document with no lines, and the catch reports that as an
                // error. This first line's collection is used only as the catalog of CDU_ field
                // types for all lines. A name absent from the first line is therefore never
                // written on any line.
                StdBE100.StdBECampos objStdCampUtil = Pridoc.Linhas.First().CamposUtil;

                if (dtMapLin != null && dtMapLin.Length > 0)
                {
                    // Map rows form the outer loop, so each map is applied to every line before
                    // the next map is read.
                    foreach (DataRow linha in dtMapLin)
                    {
                        // pGetMSSField turns the map row into the column name used to index each
                        // dtlinhas row.
                        sCampoMSS = cDriver.pGetMSSField(linha, sTable);
                        string sMap = linha["FMDefValue"].ToString();//linha["FMDefValue"] é 'SOUR_DPedida.CDU_DataEntregaCli'

                        // j is zero-based over dtlinhas, while GetEdita is one-based, so row 0
                        // feeds GetEdita(1).
                        for (int j = 0; j < Pridoc.Linhas.NumItens; j++)
                        {
                            // The map is skipped for this line when it is empty, has no dot, or
                            // starts with a dot (IndexOf returns 0). It is also skipped when the
                            // MSS value is blank, so a blank source never clears an existing
                            // field.
                            if (sMap != "" && sMap.IndexOf(".") > 0 && dtlinhas[j][sCampoMSS].ToString() != "")
                            {
                                //Verificar se é multivalor (Link-Number/GDSoma) ou não
                                iSepara = sMap.Count(o => o == cStrings.sMSSSEPACL);

                                if (iSepara > 0)
                                {
                                    // The same position y is passed to sysExtractString for both
                                    // the map and the MSS value. The field named at position y
                                    // therefore receives the value at position y.
                                    for (int y = 1; y <= iSepara; y++)
                                    {
                                        sCampoFmap = cStrings.sysExtractString(sMap, y, cStrings.sMSSSEPACL);
                                        // An empty or dotless segment is passed over, and the
                                        // remaining positions still pair by index.
                                        if (sCampoFmap != "" && sCampoFmap.IndexOf(".") > 0)
                                        {
                                            // Keeps only the text after the first dot. For
                                            // 'SOUR_DPedida.CDU_DataEntregaCli' the dot is at
                                            // index 12, so Substring(13, 31 - 13) yields
                                            // 'CDU_DataEntregaCli'.
                                            sCampoFmap = sCampoFmap.Substring(sCampoFmap.IndexOf(".") + 1, sCampoFmap.Length - (sCampoFmap.IndexOf(".") + 1));
                                            // Multi-value targets always go to CamposUtil of line
                                            // j + 1, whatever their prefix. They receive the
                                            // extracted string with no type conversion.
                                            cdus = Pridoc.Linhas.GetEdita(j + 1).CamposUtil;
                                            cdus[sCampoFmap].Valor = cStrings.sysExtractString(dtlinhas[j][sCampoMSS].ToString(), y, cStrings.sMSSSEPACL); //valor
                                        }
                                    }
                                }
                                else
                                {
                                    //Separar campos a aplicar
                                    sCampoFmap = sMap.Substring(sMap.IndexOf(".") + 1, sMap.Length - (sMap.IndexOf(".") + 1));
                                    // The prefix test is case-sensitive, so a target such as
                                    // 'cdu_x' takes the property branch rather than the user-field
                                    // branch.
                                    if (cStrings.sysLeft(sCampoFmap, 4) != "CDU_")
                                    {
                                        // The property branch locates the line through the DCLLIN
                                        // column of row j, not through j + 1. DCLLIN must
                                        // therefore hold a one-based line number of this document.
                                        PropertyInfo[] properties = Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())).GetType().GetProperties();

                                        // When no property name matches, the value is dropped with
                                        // no error and lret is unaffected.
                                        foreach (PropertyInfo property in properties)
                                        {
                                            // Names are compared in upper case, so a map target
                                            // 'abc' matches a property named 'Abc'.
                                            if (property.Name.ToUpper() == sCampoFmap.ToUpper())
                                            {
                                                // The target type is chosen from the CLR type name
                                                // in upper case, such as DATETIME, DOUBLE or
                                                // BOOLEAN. Any other type gets the raw string, and
                                                // SetValue throws if the property is not a string.
                                                if (property.PropertyType.Name.ToUpper() == "DATETIME")
                                                {
                                                    // The MSS date text goes through
                                                    // sysMSSDateToDateTime. GetEdita is called again
                                                    // with the same DCLLIN, so the value lands on the
                                                    // line whose properties were listed.
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysMSSDateToDateTime(dtlinhas[j][sCampoMSS].ToString()));
                                                    // Each branch breaks after setting the matched
                                                    // property, ending the property scan for this line.
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "DOUBLE")
                                                {
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToDouble(dtlinhas[j][sCampoMSS].ToString()));
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "INT64")
                                                {
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToInt(dtlinhas[j][sCampoMSS].ToString()));
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "BOOLEAN")
                                                {
                                                    // The value is read as an integer, and any non-zero
                                                    // result gives true. For example, '1' sets true and
                                                    // '0' sets false.
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToInt(dtlinhas[j][sCampoMSS].ToString()) != 0);
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "DECIMAL")
                                                {
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString()));
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "INT32")
                                                {
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToInt(dtlinhas[j][sCampoMSS].ToString()));
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "MONEY")
                                                {
                                                    // MONEY and NUMERIC are not CLR type names. These
                                                    // branches only fire for a property type with that
                                                    // exact name, and both convert to decimal.
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString()));
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "NUMERIC")
                                                {
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString()));
                                                    break;
                                                }
                                                else
                                                {
                                                    // Every unlisted type receives the raw string from
                                                    // the data row.
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else //CDUS
                                    {
                                        // The Tipo is looked up by exact, case-sensitive name in
                                        // the first line's collection. If no name matches, nothing
                                        // is written.
                                        foreach (StdBE100.StdBECampo campo in objStdCampUtil)
                                        {
                                            if (campo.Nome == sCampoFmap)
                                            {
                                                // DataHora fields get the MSS date converted to
                                                // DateTime.
                                                if (campo.Tipo == StdBETipos.EnumTipoCampo.DataHora)
                                                {
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysMSSDateToDateTime(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.Money)
                                                {
                                                    // Money, Quantidade, PrecoUnitario and Taxa all
                                                    // convert the text to decimal.
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.LongBinary)
                                                {
                                                    // LongBinary is converted as an integer, the same
                                                    // way as Long and Integer.
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToInt(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.Long)
                                                {
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToInt(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.Quantidade)
                                                {
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.Integer)
                                                {
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToInt(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.PrecoUnitario)
                                                {
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.Taxa)
                                                {
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else
                                                {
                                                    // Any Tipo not listed above receives the raw string.
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = dtlinhas[j][sCampoMSS].ToString();
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Set once all map rows are processed, even if some maps matched no field or
                    // property on any line.
                    lret = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception stops processing, whether from an empty line list, a short
                // dtlinhas, an unknown field name or a failed conversion. Fields written before
                // the failure stay on the document, and the message names the table with an MS
                // prefix.
                sMsg = "Ocorreu um erro ao integrar os campos de utilizador na tabela (MS" + sTable + "): " + ex.Message;
            }

            return lret;
        }


        /// <summary>
        /// Header counterpart of the line methods. It reads a single data row and writes to the
        /// purchase document itself, so no line index or DCLLIN column is involved.
        /// </summary>
        public static bool PreencheCamposUtilizadorCMPCab(ref CmpBE100.CmpBEDocumentoCompra Pridoc, DataRow dtLinha, string sTable, SQLiteUtils.cSQLiteDatabase database, string sMSSProductVersion, out string sMsg)
        {
            string sCampoMSS = "", sCampoFmap = "";
            sMsg = "";
            int iSepara = 0;
            StdBE100.StdBECampos cdus;
            bool lret = false;

            try
            {
                // Same load sequence as the line methods. sMsg from this call is replaced by the
                // later out calls.
                cDriver.pLoadSalesmanSync(out sMsg);
                cDriver.pLoadFieldMaps(sMSSProductVersion, MSSDatabase.cDatabase.ERPs.Primavera_V10, true);

                // Map rows for the header table. A null or empty result leaves lret false.
                DataRow[] dtMapCab = cDriver.pGetCamposUtilizadorTable(sTable, out sMsg); 

                // The header's own collection serves both as the catalog of field types and as the
                // write target.
                cdus = Pridoc.CamposUtil;

                if (dtMapCab != null && dtMapCab.Length > 0)
                {
                    foreach (DataRow linha in dtMapCab)
                    {
                        sCampoMSS = cDriver.pGetMSSField(linha, sTable);
                        string sMap = linha["FMDefValue"].ToString();//linha["FMDefValue"] é 'SOUR_DPedida.CDU_DataEntregaCli'

                        // The same skip rules apply: the map must be non-empty with a dot after
                        // its first character, and the MSS value must not be blank.
                        if (sMap != "" && sMap.IndexOf(".") > 0 && dtLinha[sCampoMSS].ToString() != "")
                        {
                            //Verificar se é multivalor (Link-Number/GDSoma) ou não
                            iSepara = sMap.Count(o => o == cStrings.sMSSSEPACL);
                            if (iSepara > 0)
                            {
                                // Position i selects both the target field in the map and its
                                // value in the MSS text.
                                for (int i = 1; i <= iSepara; i++)
                                {
                                    sCampoFmap = cStrings.sysExtractString(sMap, i, cStrings.sMSSSEPACL);
                                    if (sCampoFmap != "" && sCampoFmap.IndexOf(".") > 0)
                                    {
                                        sCampoFmap = sCampoFmap.Substring(sCampoFmap.IndexOf(".") + 1, sCampoFmap.Length - (sCampoFmap.IndexOf(".") + 1));
                                        // Header multi-value targets receive the extracted string
                                        // without conversion, whatever their prefix.
                                        Pridoc.CamposUtil[sCampoFmap].Valor = cStrings.sysExtractString(dtLinha[sCampoMSS].ToString(), i, cStrings.sMSSSEPACL); //valor
                                    }
                                }
                            }
                            else
                            {
                                //Separar campos a aplicar
                                sCampoFmap = sMap.Substring(sMap.IndexOf(".") + 1, sMap.Length - (sMap.IndexOf(".") + 1));
                                // Case-sensitive prefix test, as in the line methods.
                                if (cStrings.sysLeft(sCampoFmap, 4) != "CDU_")
                                {
                                    // Reflection runs over the purchase document's own public
                                    // properties, such as header totals or dates.
                                    PropertyInfo[] properties = Pridoc.GetType().GetProperties();

                                    foreach (PropertyInfo property in properties)
                                    {
                                        // Case-insensitive comparison of property name and map
                                        // target.
                                        if (property.Name.ToUpper() == sCampoFmap.ToUpper())
                                        {
                                            if (property.PropertyType.Name.ToUpper() == "DATETIME")
                                            {
                                                // MSS date text becomes a DateTime through
                                                // sysMSSDateToDateTime.
                                                property.SetValue(Pridoc, cConversions.sysMSSDateToDateTime(dtLinha[sCampoMSS].ToString()));
                                                break;
                                            }
                                            else if (property.PropertyType.Name.ToUpper() == "DOUBLE")
                                            {
                                                property.SetValue(Pridoc, cConversions.sysStringToDouble(dtLinha[sCampoMSS].ToString()));
                                                break;
                                            }
                                            else if (property.PropertyType.Name.ToUpper() == "INT64")
                                            {
                                                property.SetValue(Pridoc, cConversions.sysStringToInt(dtLinha[sCampoMSS].ToString()));
                                                break;
                                            }
                                            else if (property.PropertyType.Name.ToUpper() == "BOOLEAN")
                                            {
                                                // Any non-zero integer gives true, and '0' or
                                                // non-numeric text handled by sysStringToInt decides
                                                // false.
                                                property.SetValue(Pridoc, cConversions.sysStringToInt(dtLinha[sCampoMSS].ToString()) != 0);
                                                break;
                                            }
                                            else if (property.PropertyType.Name.ToUpper() == "DECIMAL")
                                            {
                                                property.SetValue(Pridoc, cConversions.sysStringToDecimal(dtLinha[sCampoMSS].ToString()));
                                                break;
                                            }
                                            else if (property.PropertyType.Name.ToUpper() == "INT32")
                                            {
                                                property.SetValue(Pridoc, cConversions.sysStringToInt(dtLinha[sCampoMSS].ToString()));
                                                break;
                                            }
                                            else if (property.PropertyType.Name.ToUpper() == "MONEY")
                                            {
                                                // MONEY and NUMERIC branches match only a type
                                                // literally named that way, and both convert to
                                                // decimal.
                                                property.SetValue(Pridoc, cConversions.sysStringToDecimal(dtLinha[sCampoMSS].ToString()));
                                                break;
                                            }
                                            else if (property.PropertyType.Name.ToUpper() == "NUMERIC")
                                            {
                                                property.SetValue(Pridoc, cConversions.sysStringToDecimal(dtLinha[sCampoMSS].ToString()));
                                                break;
                                            }
                                            else
                                            {
                                                // Fallback for any other property type: the raw
                                                // string is set.
                                                property.SetValue(Pridoc, dtLinha[sCampoMSS].ToString());
                                                break;
                                            }
                                        }
                                    }
                                }
                                else //CDUS
                                {
                                    // Exact, case-sensitive match on Nome. An unknown CDU_ name
                                    // writes nothing.
                                    foreach (StdBE100.StdBECampo campo in cdus)
                                    {
                                        if (campo.Nome == sCampoFmap)
                                        {
                                            if (campo.Tipo == StdBETipos.EnumTipoCampo.DataHora)
                                            {
                                                // DataHora takes the converted DateTime.
                                                Pridoc.CamposUtil[sCampoFmap].Valor = cConversions.sysMSSDateToDateTime(dtLinha[sCampoMSS].ToString());
                                                break;
                                            }
                                            else if (campo.Tipo == StdBETipos.EnumTipoCampo.Money)
                                            {
                                                Pridoc.CamposUtil[sCampoFmap].Valor = cConversions.sysStringToDecimal(dtLinha[sCampoMSS].ToString());
                                                break;
                                            }
                                            else if (campo.Tipo == StdBETipos.EnumTipoCampo.LongBinary)
                                            {
                                                // LongBinary is treated as an integer, like Long and
                                                // Integer below.
                                                Pridoc.CamposUtil[sCampoFmap].Valor = cConversions.sysStringToInt(dtLinha[sCampoMSS].ToString());
                                                break;
                                            }
                                            else if (campo.Tipo == StdBETipos.EnumTipoCampo.Long)
                                            {
                                                Pridoc.CamposUtil[sCampoFmap].Valor = cConversions.sysStringToInt(dtLinha[sCampoMSS].ToString());
                                                break;
                                            }
                                            else if (campo.Tipo == StdBETipos.EnumTipoCampo.Quantidade)
                                            {
                                                Pridoc.CamposUtil[sCampoFmap].Valor = cConversions.sysStringToDecimal(dtLinha[sCampoMSS].ToString());
                                                break;
                                            }
                                            else if (campo.Tipo == StdBETipos.EnumTipoCampo.Integer)
                                            {
                                                Pridoc.CamposUtil[sCampoFmap].Valor = cConversions.sysStringToInt(dtLinha[sCampoMSS].ToString());
                                                break;
                                            }
                                            else if (campo.Tipo == StdBETipos.EnumTipoCampo.PrecoUnitario)
                                            {
                                                // PrecoUnitario and Taxa convert to decimal, like
                                                // Money and Quantidade.
                                                Pridoc.CamposUtil[sCampoFmap].Valor = cConversions.sysStringToDecimal(dtLinha[sCampoMSS].ToString());
                                                break;
                                            }
                                            else if (campo.Tipo == StdBETipos.EnumTipoCampo.Taxa)
                                            {
                                                Pridoc.CamposUtil[sCampoFmap].Valor = cConversions.sysStringToDecimal(dtLinha[sCampoMSS].ToString());
                                                break;
                                            }
                                            else
                                            {
                                                // Any remaining Tipo receives the raw string.
                                                Pridoc.CamposUtil[sCampoFmap].Valor = dtLinha[sCampoMSS].ToString();
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Reached only after every header map row has been processed without an
                    // exception.
                    lret = true;
                }
            }
            catch (Exception ex)
            {
                // On failure, fields already written stay on the header. The message carries the
                // table name and the exception text.
                sMsg = "Ocorreu um erro ao integrar os campos de utilizador na tabela (MS" + sTable + "): " + ex.Message;
            }

            return lret;
        }

        /// <summary>
        /// Sales-document version of the purchase line method, with identical mapping rules. Row j
        /// feeds line j + 1 for CDU_ and multi-value targets, and DCLLIN selects the line for
        /// property targets. dtlinhas must have at least Linhas.NumItens rows.
        /// </summary>
        public static bool PreencheCamposUtilizadorVNDLin(ref VndBE100.VndBEDocumentoVenda Pridoc, DataRow[] dtlinhas, string sTable, SQLiteUtils.cSQLiteDatabase database, string sMSSProductVersion, out string sMsg)
        {
            string sCampoMSS = "", sCampoFmap = "";
            sMsg = "";
            int iSepara = 0;
            StdBE100.StdBECampos cdus;
            bool lret = false;

            try
            {
                //Carregar tabela de vendedores
                cDriver.pLoadSalesmanSync(out sMsg);
                // Field maps are loaded before their rows are fetched. The sMsg from the salesman
                // sync is overwritten.
                cDriver.pLoadFieldMaps(sMSSProductVersion, MSSDatabase.cDatabase.ERPs.Primavera_V10, true);

                DataRow[] dtMapLin = cDriver.pGetCamposUtilizadorTable(sTable, out sMsg);

                // Throws on a sales document without lines. The first line's field set is the type
                // catalog for every line.
                StdBE100.StdBECampos objStdCampUtil = Pridoc.Linhas.First().CamposUtil;

                if (dtMapLin != null && dtMapLin.Length > 0)
                {
                    foreach (DataRow linha in dtMapLin)
                    {
                        sCampoMSS = cDriver.pGetMSSField(linha, sTable);
                        string sMap = linha["FMDefValue"].ToString();//linha["FMDefValue"] é 'SOUR_DPedida.CDU_DataEntregaCli'

                        // Every map row is applied across all lines, and GetEdita takes the
                        // one-based j + 1.
                        for (int j = 0; j < Pridoc.Linhas.NumItens; j++)
                        {
                            // Skips empty or dotless maps, maps starting with a dot, and blank MSS
                            // values.
                            if (sMap != "" && sMap.IndexOf(".") > 0 && dtlinhas[j][sCampoMSS].ToString() != "")
                            {
                                //Verificar se é multivalor (Link-Number/GDSoma) ou não
                                iSepara = sMap.Count(o => o == cStrings.sMSSSEPACL);

                                // A non-zero separator count means the map names several user
                                // fields.
                                if (iSepara > 0)
                                {
                                    for (int y = 1; y <= iSepara; y++)
                                    {
                                        sCampoFmap = cStrings.sysExtractString(sMap, y, cStrings.sMSSSEPACL);
                                        if (sCampoFmap != "" && sCampoFmap.IndexOf(".") > 0)
                                        {
                                            sCampoFmap = sCampoFmap.Substring(sCampoFmap.IndexOf(".") + 1, sCampoFmap.Length - (sCampoFmap.IndexOf(".") + 1));
                                            cdus = Pridoc.Linhas.GetEdita(j + 1).CamposUtil;
                                            // The field and value at the same position are paired,
                                            // and the value is stored as a string.
                                            cdus[sCampoFmap].Valor = cStrings.sysExtractString(dtlinhas[j][sCampoMSS].ToString(), y, cStrings.sMSSSEPACL); //valor
                                        }
                                    }
                                }
                                else
                                {
                                    //Separar campos a aplicar
                                    sCampoFmap = sMap.Substring(sMap.IndexOf(".") + 1, sMap.Length - (sMap.IndexOf(".") + 1));
                                    // Only an exact upper-case CDU_ prefix selects the user-field
                                    // branch.
                                    if (cStrings.sysLeft(sCampoFmap, 4) != "CDU_")
                                    {
                                        // The line is chosen through DCLLIN, which must be a valid
                                        // one-based line number of this sales document.
                                        PropertyInfo[] properties = Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())).GetType().GetProperties();

                                        foreach (PropertyInfo property in properties)
                                        {
                                            // Upper-case comparison makes the property match
                                            // insensitive to case.
                                            if (property.Name.ToUpper() == sCampoFmap.ToUpper())
                                            {
                                                if (property.PropertyType.Name.ToUpper() == "DATETIME")
                                                {
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysMSSDateToDateTime(dtlinhas[j][sCampoMSS].ToString()));
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "DOUBLE")
                                                {
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToDouble(dtlinhas[j][sCampoMSS].ToString()));
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "INT64")
                                                {
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToInt(dtlinhas[j][sCampoMSS].ToString()));
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "BOOLEAN")
                                                {
                                                    // Non-zero integer text sets true, and '0' sets
                                                    // false.
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToInt(dtlinhas[j][sCampoMSS].ToString()) != 0);
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "DECIMAL")
                                                {
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString()));
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "INT32")
                                                {
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToInt(dtlinhas[j][sCampoMSS].ToString()));
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "MONEY")
                                                {
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString()));
                                                    break;
                                                }
                                                else if (property.PropertyType.Name.ToUpper() == "NUMERIC")
                                                {
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString()));
                                                    break;
                                                }
                                                else
                                                {
                                                    // Unlisted property types get the raw string.
                                                    property.SetValue(Pridoc.Linhas.GetEdita(cConversions.sysStringToInt(dtlinhas[j]["DCLLIN"].ToString())), dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else //CDUS
                                    {
                                        // Field types come from the first line's collection. A
                                        // name that is not found leaves the line untouched.
                                        foreach (StdBE100.StdBECampo campo in objStdCampUtil)
                                        {
                                            if (campo.Nome == sCampoFmap)
                                            {
                                                if (campo.Tipo == StdBETipos.EnumTipoCampo.DataHora)
                                                {
                                                    // DataHora gets the converted DateTime. The other
                                                    // numeric Tipo values below convert to integer or
                                                    // decimal as in the purchase version.
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysMSSDateToDateTime(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.Money)
                                                {
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.LongBinary)
                                                {
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToInt(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.Long)
                                                {
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToInt(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.Quantidade)
                                                {
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.Integer)
                                                {
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToInt(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.PrecoUnitario)
                                                {
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else if (campo.Tipo == StdBETipos.EnumTipoCampo.Taxa)
                                                {
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = cConversions.sysStringToDecimal(dtlinhas[j][sCampoMSS].ToString());
                                                    break;
                                                }
                                                else
                                                {
                                                    // Any other Tipo receives the raw string.
                                                    Pridoc.Linhas.GetEdita(j + 1).CamposUtil[sCampoFmap].Valor = dtlinhas[j][sCampoMSS].ToString();
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // True once all map rows were handled, even when some matched nothing.
                    lret = true;
                }
            }
            catch (Exception ex)
            {
                // Processing stops at the first exception, and earlier writes remain on the
                // document.
                sMsg = "Ocorreu um erro ao integrar os campos de utilizador na tabela (MS" + sTable + "): " + ex.Message;
            }

            return lret;
        }
    }

}
