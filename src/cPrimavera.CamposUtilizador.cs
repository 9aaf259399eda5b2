/*
 * Copies values from a data row into Primavera V10 objects, driven by a per-table field map. In
 * each map row, a source column is paired with a target in FMDefValue of the form Table.Field, or
 * a list of such pairs. The three static methods follow the same path. They load the driver's
 * salesman sync and field maps, fetch the map rows for sTable, and skip rows whose source value is
 * empty. Each remaining target is then split as a list, set on a standard property by reflection,
 * or stored as a CDU_ user field converted to its declared type. The first method builds new
 * StdBECampo entries; the other two write into an existing customer, external entity or sales
 * document.
 */
using MSSDriver;
using SQLiteUtils;
using BasBE100;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using MSSDUtils;
using StdBE100;
using CrmBE100;
using VndBE100;
namespace SolsaVio
{
    public partial class cPrimavera
    {
        #region Campos Utilizador
        /// <summary>
        /// Fills CamposUtili with entries for CDU_ targets and list targets built from linhadados,
        /// and sets standard targets directly on objectmss through the objProperty array. sModulo
        /// limits which map rows apply, and CamposUtiliDef supplies the declared types used for
        /// conversion. Returns true only when CamposUtili holds at least one entry afterwards,
        /// which counts entries present before the call. A run that only set properties on
        /// objectmss therefore returns false.
        /// </summary>
        public static bool PreencheCamposUtilizador(System.Data.DataRow linhadados, ref StdBE100.StdBECampos CamposUtili, ref StdBE100.StdBECampos CamposUtiliDef, object objectmss, PropertyInfo[] objProperty, string sTable, cSQLiteDatabase database, string sMSSProductVersion, string sModulo, out string sMsg)
        {
            // sMsg must be assigned before the try. The two cDriver calls below overwrite it
            // through their own out parameters, so after a normal run it holds whatever
            // pGetCamposUtilizadorTable left there, and a message from pLoadSalesmanSync does not
            // survive.
            sMsg = "";
            bool lRet = false;
            try
            {
                // Both loads run before the map rows are fetched, and they are repeated on every
                // call to this method, as in the other two methods.
                cDriver.pLoadSalesmanSync(out sMsg);
                cDriver.pLoadFieldMaps(sMSSProductVersion, MSSDatabase.cDatabase.ERPs.Primavera_V10, true);


                // A null or empty result skips the whole loop and goes to the else branch, which
                // replaces the caller's CamposUtili with null.
                var rowsCampUtil = cDriver.pGetCamposUtilizadorTable(sTable,out sMsg);
                if (rowsCampUtil != null && rowsCampUtil.Length > 0)
                {
                    // objStd is created fresh for every entry and set to null once it has been
                    // inserted. sFMField and sFieldWithValue are overwritten on every row, so
                    // nothing carries over between rows except what was already inserted.
                    StdBE100.StdBECampo objStd = null;
                    string sFMField = "";
                    string sFieldWithValue = "";
                    foreach (var row in rowsCampUtil)
                    {

                        // sFMField names the column of linhadados that holds the source value.
                        // sMSSValue is the target, as one Table.Field pair or several pairs joined
                        // by cStrings.sMSSSEPACL.
                        sFMField = cDriver.pGetMSSField(row, sTable);
                        string sMSSValue = row["FMDefValue"].ToString();
                        // Module filter: the first dot-separated segment of the target, compared
                        // case-insensitively, must be the header or line table of the chosen
                        // module, or continue skips the whole map row. With sModulo "V",
                        // "LinhasDoc.CDU_Lote" passes and "CabecSTK.CDU_Lote" is skipped. In a
                        // list target only the prefix of the first pair is checked. Any sModulo
                        // other than S, V or C applies no filter.
                        switch (sModulo)
                        {
                            case "S":
                                if (cStrings.sysExtractString(sMSSValue, 1, ".").ToUpper() != "CabecSTK".ToUpper() && cStrings.sysExtractString(sMSSValue, 1, ".").ToUpper() != "LinhasSTK".ToUpper())
                                {
                                    continue;
                                }
                                break;
                            case "V":
                                if (cStrings.sysExtractString(sMSSValue, 1, ".").ToUpper() != "CabecDoc".ToUpper() && cStrings.sysExtractString(sMSSValue, 1, ".").ToUpper() != "LinhasDoc".ToUpper())
                                {
                                    continue;
                                }
                                break;
                            case "C":
                                if (cStrings.sysExtractString(sMSSValue, 1, ".").ToUpper() != "CabecCompras".ToUpper() && cStrings.sysExtractString(sMSSValue, 1, ".").ToUpper() != "LinhasCompras".ToUpper())
                                {
                                    continue;
                                }
                                break;
                            default:

                                break;

                        }


                        // The row is used only if the target is non-empty and has a dot after its
                        // first character, and the source column holds a non-empty string. A
                        // DBNull source converts to an empty string and is skipped. A column name
                        // missing from linhadados makes the indexer throw, and the catch reports
                        // that in sMsg.
                        if (sMSSValue != "" && sMSSValue.IndexOf(".") > 0 && linhadados[sFMField].ToString() != "")
                        {
                            // n is the number of separator characters in the target. With n > 0
                            // the target is treated as a list: for example, two separators give n
                            // = 2, and the loop pairs target piece 1 with source piece 1, then
                            // piece 2 with source piece 2.
                            int n = sMSSValue.Count(o => o == cStrings.sMSSSEPACL);
                            if (n > 0)
                            {
                                for (int i = 1; i <= n; i++)
                                {
                                    sFieldWithValue = cStrings.sysExtractString(sMSSValue, i, cStrings.sMSSSEPACL);
                                    // A piece that is empty or has no dot after its first
                                    // character is skipped, and the loop moves on to the next
                                    // position.
                                    if (sFieldWithValue != "" && sFieldWithValue.IndexOf(".") > 0)
                                    {
                                        // Keeps everything after the first dot.
                                        // "LinhasSTK.Quantidade" has its dot at index 9, so
                                        // Substring(10, 20 - 10) gives "Quantidade"; "A.B.C" gives
                                        // "B.C".
                                        sFieldWithValue = sFieldWithValue.Substring(sFieldWithValue.IndexOf(".") + 1, (sFieldWithValue.Length - (sFieldWithValue.IndexOf(".") + 1)));
                                        // List pieces always become StdBECampo entries, even
                                        // without the CDU_ prefix, so they never reach the
                                        // reflection path used for single targets.
                                        objStd = new StdBE100.StdBECampo();
                                        objStd.Nome = sFieldWithValue;
                                        // List items are inserted as text, unless the definition
                                        // in CamposUtiliDef is a date.
                                        objStd.Tipo = StdBETipos.EnumTipoCampo.ettiTexto;
                                        // The value is the piece at the same position of the
                                        // source string, split on the same separator as the
                                        // target.
                                        objStd.Valor = cStrings.sysExtractString(linhadados[sFMField].ToString(), i, cStrings.sMSSSEPACL);
                                        // Definitions are matched by exact, case-sensitive name.
                                        // The first match that is a date converts the piece and
                                        // ends the search, while a match of any other type leaves
                                        // the entry as text.
                                        foreach (StdBE100.StdBECampo itemCampoUtil in CamposUtiliDef)
                                        {
                                            if (itemCampoUtil.Nome == objStd.Nome && itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiData)
                                            {
                                                objStd.Tipo = StdBETipos.EnumTipoCampo.ettiData;
                                                objStd.Valor = cConversions.sysMSSDateToDateTime(cStrings.sysExtractString(linhadados[sFMField].ToString(), i, cStrings.sMSSSEPACL));
                                                break;
                                            }
                                        }
                                        // A name produced by several map rows is passed to Insere
                                        // once per row.
                                        CamposUtili.Insere(objStd);
                                        objStd = null;
                                    }
                                }
                            }
                            else
                            {
                                // Single target: same first-dot split as above. The CDU_ test that
                                // follows is case-sensitive, so a lower-case "cdu_" name goes to
                                // the property path instead of becoming a user field.
                                sFieldWithValue = sMSSValue.Substring(sMSSValue.IndexOf(".") + 1, (sMSSValue.Length - (sMSSValue.IndexOf(".") + 1)));
                                if (cStrings.sysLeft(sFieldWithValue, 4) != "CDU_")
                                {
                                    // Names are compared case-insensitively. Each branch below
                                    // sets the value and breaks, so only the first matching
                                    // property is written, and a name that matches no property
                                    // writes nothing.
                                    foreach (PropertyInfo prop in objProperty)
                                    {
                                        if (prop.Name.ToUpper() == sFieldWithValue.ToUpper())
                                        {
                                            // The branches compare the CLR type name of the
                                            // property. Money and Numeric are SQL type names that
                                            // never match. Every unmatched type falls through to a
                                            // string assignment, and SetValue throws if the
                                            // property is not a string. That error ends up in
                                            // sMsg.
                                            if (prop.PropertyType.Name.ToUpper() == "DATETIME")
                                            {
                                                // SetValue needs objectmss to be an instance of the
                                                // type objProperty was read from. Otherwise
                                                // reflection throws, and the catch below ends the
                                                // run.
                                                prop.SetValue(objectmss, cConversions.sysMSSDateToDateTime(linhadados[sFMField].ToString()));
                                                break;
                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "DOUBLE")
                                            {
                                                // Double properties get the value parsed by
                                                // sysStringToDouble.
                                                prop.SetValue(objectmss, cConversions.sysStringToDouble(linhadados[sFMField].ToString()));
                                                break;
                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "INT64")
                                            {
                                                // Int64 properties get the result of sysStringToInt,
                                                // the same helper used for Int32.
                                                prop.SetValue(objectmss, cConversions.sysStringToInt(linhadados[sFMField].ToString()));
                                                break;
                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "BOOLEAN")
                                            {
                                                // Boolean properties are true for any nonzero parsed
                                                // integer, so "1" sets true and "0" sets false.
                                                prop.SetValue(objectmss, cConversions.sysStringToInt(linhadados[sFMField].ToString()) != 0);
                                                break;
                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "DECIMAL")
                                            {
                                                // Decimal properties get the value parsed by
                                                // sysStringToDecimal.
                                                prop.SetValue(objectmss, cConversions.sysStringToDecimal(linhadados[sFMField].ToString()));
                                                break;
                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "INT32")
                                            {
                                                prop.SetValue(objectmss, cConversions.sysStringToInt(linhadados[sFMField].ToString()));
                                                break;
                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "MONEY")
                                            {
                                                prop.SetValue(objectmss, cConversions.sysStringToDecimal(linhadados[sFMField].ToString()));
                                                break;
                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "NUMERIC")
                                            {
                                                prop.SetValue(objectmss, cConversions.sysStringToDecimal(linhadados[sFMField].ToString()));
                                                break;
                                            }
                                            else
                                            {
                                                prop.SetValue(objectmss, linhadados[sFMField].ToString());
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // CDU_ target: the entry starts as text holding the raw source
                                    // string. The definition search below may then replace both
                                    // its type and its value.
                                    objStd = new StdBE100.StdBECampo();
                                    objStd.Nome = sFieldWithValue;
                                    objStd.Tipo = StdBETipos.EnumTipoCampo.ettiTexto;
                                    objStd.Valor = linhadados[sFMField].ToString();
                                    // Only the first definition with exactly the same name decides
                                    // the conversion, and every branch breaks once it has
                                    // converted.
                                    foreach (StdBE100.StdBECampo itemCampoUtil in CamposUtiliDef)
                                    {
                                        if (itemCampoUtil.Nome == objStd.Nome)
                                        {
                                            if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiData)
                                            {
                                                objStd.Tipo = StdBETipos.EnumTipoCampo.ettiData;
                                                // A date definition converts the source text with
                                                // sysMSSDateToDateTime.
                                                objStd.Valor = cConversions.sysMSSDateToDateTime(linhadados[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiFloat)
                                            {
                                                objStd.Tipo = StdBETipos.EnumTipoCampo.ettiFloat;
                                                // Float is converted with the decimal helper, as are
                                                // Moeda, Numerico and Percentagem further down.
                                                objStd.Valor = cConversions.sysStringToDecimal(linhadados[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiLong)
                                            {
                                                objStd.Tipo = StdBETipos.EnumTipoCampo.ettiLong;
                                                // Long and Inteiro both use sysStringToInt.
                                                objStd.Valor = cConversions.sysStringToInt(linhadados[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiInteiro)
                                            {
                                                objStd.Tipo = StdBETipos.EnumTipoCampo.ettiInteiro;
                                                objStd.Valor = cConversions.sysStringToInt(linhadados[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiMoeda)
                                            {
                                                objStd.Tipo = StdBETipos.EnumTipoCampo.ettiMoeda;
                                                objStd.Valor = cConversions.sysStringToDecimal(linhadados[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiBooleano)
                                            {
                                                objStd.Tipo = StdBETipos.EnumTipoCampo.ettiBooleano;
                                                // Booleano stores the integer from sysStringToInt
                                                // rather than a bool, unlike the Boolean property
                                                // branch above.
                                                objStd.Valor = cConversions.sysStringToInt(linhadados[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiNumerico)
                                            {
                                                objStd.Tipo = StdBETipos.EnumTipoCampo.ettiNumerico;
                                                objStd.Valor = cConversions.sysStringToDecimal(linhadados[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiPercentagem)
                                            {
                                                objStd.Tipo = StdBETipos.EnumTipoCampo.ettiPercentagem;
                                                objStd.Valor = cConversions.sysStringToDecimal(linhadados[sFMField].ToString());
                                                break;
                                            }
                                            else
                                            {
                                                // A matching definition of any other type keeps the
                                                // text type and the raw string.
                                                objStd.Valor = linhadados[sFMField].ToString();
                                                break;
                                            }
                                        }
                                    }
                                    // The entry is inserted even when no definition matched, in
                                    // which case it stays text with the raw string.
                                    CamposUtili.Insere(objStd);
                                    objStd = null;
                                }
                            }
                        }
                    }
                    // NumItens counts every entry in the collection, including ones the caller
                    // placed there before this call.
                    if (CamposUtili.NumItens > 0)
                    {
                        lRet = true;
                    }
                }
                else
                {
                    // With no map rows the caller's reference is replaced by null, so anything
                    // that uses CamposUtili afterwards gets null, and lRet stays false.
                    CamposUtili = null;
                }
            }
            catch (Exception ex)
            {
                // Any exception ends processing of all remaining rows. Entries inserted so far
                // stay in CamposUtili, properties already set stay on objectmss, and the method
                // returns false.
                sMsg = "Ocorreu um erro ao integrar os campos de utilizador na tabela (MS" + sTable + "): " + ex.Message;
            }
            return lRet;
        }



        /// <summary>
        /// Writes mapped values into an existing customer, or into the external entity PriPros when
        /// PriCli is null. It creates no entries: list and CDU_ targets are assigned through the
        /// entity's CamposUtil indexer, and there is no module filter. Returns true whenever map
        /// rows exist and the loop ends without an exception, whether or not anything was assigned.
        /// </summary>
        public static bool PreencheCamposUtilizadorEnt(ref BasBE100.BasBECliente PriCli, ref CrmBE100.CrmBEEntidadeExterna PriPros, System.Data.DataRow dtLinha, string sTable, cSQLiteDatabase database, string sMSSProductVersion, out string sMsg)
        {
            sMsg = "";
            bool lRet = false;
            try
            {
                // The same two loads as in PreencheCamposUtilizador, repeated on every call.
                cDriver.pLoadSalesmanSync(out sMsg);
                cDriver.pLoadFieldMaps(sMSSProductVersion, MSSDatabase.cDatabase.ERPs.Primavera_V10, true);




                var rowsCampUtil = cDriver.pGetCamposUtilizadorTable(sTable, out sMsg);
                // The choice is made before the rows are checked. PriCli takes precedence, and if
                // both references are null, reading PriPros.CamposUtil throws and the catch
                // reports it.
                StdBE100.StdBECampos objStdCampUtil = null;

                if (PriCli != null)
                {
                    // objStdCampUtil is read once here, and the CDU_ branch below scans it for the
                    // declared type of each field.
                    objStdCampUtil = PriCli.CamposUtil;
                }
                else
                {
                    objStdCampUtil = PriPros.CamposUtil;
                }

                if (rowsCampUtil != null && rowsCampUtil.Length > 0)
                {
                    string sFMField = "";
                    // pri is filled anew from the chosen entity each time a row reaches the
                    // property branch.
                    PropertyInfo[] pri = null;
                    string sFieldWithValue = "";
                    int n = 0;
                    foreach (var row in rowsCampUtil)
                    {


                        sFMField = cDriver.pGetMSSField(row, sTable);
                        string sMSSValue = row["FMDefValue"].ToString();
                        // Cleared per row so no field name from the previous row can carry over.
                        sFieldWithValue = "";

                        // Same usability test as in PreencheCamposUtilizador: non-empty target
                        // with a dot after its first character, and a non-empty source value.
                        if (sMSSValue != "" && sMSSValue.IndexOf(".") > 0 && dtLinha[sFMField].ToString() != "")
                        {
                            n = sMSSValue.Count(o => o == cStrings.sMSSSEPACL);
                            if (n > 0)
                            {
                                // Position i of the target list is paired with position i of the
                                // source value, as in PreencheCamposUtilizador. Here the piece is
                                // always stored as a string, with no date conversion.
                                for (int i = 1; i <= n; i++)
                                {
                                    sFieldWithValue = cStrings.sysExtractString(sMSSValue, i, cStrings.sMSSSEPACL);
                                    if (sFieldWithValue != "" && sFieldWithValue.IndexOf(".") > 0)
                                    {
                                        sFieldWithValue = sFieldWithValue.Substring(sFieldWithValue.IndexOf(".") + 1, (sFieldWithValue.Length - (sFieldWithValue.IndexOf(".") + 1)));
                                        if (PriCli != null)
                                        {
                                            // The piece is written into the field returned by the
                                            // indexer for that name; this method never adds a new
                                            // user field.
                                            PriCli.CamposUtil[sFieldWithValue].Valor = cStrings.sysExtractString(dtLinha[sFMField].ToString(), i, cStrings.sMSSSEPACL);
                                        }
                                        else
                                        {
                                            PriPros.CamposUtil[sFieldWithValue].Valor = cStrings.sysExtractString(dtLinha[sFMField].ToString(), i, cStrings.sMSSSEPACL);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Keeps everything after the first dot, so "Table.Field" gives
                                // "Field". The CDU_ test is case-sensitive.
                                sFieldWithValue = sMSSValue.Substring(sMSSValue.IndexOf(".") + 1, (sMSSValue.Length - (sMSSValue.IndexOf(".") + 1)));
                                if (cStrings.sysLeft(sFieldWithValue, 4) != "CDU_")
                                {
                                    if (PriCli != null)
                                    {
                                        // Properties come from the runtime type of whichever
                                        // entity was chosen, so the same target can resolve
                                        // differently for a customer and an external entity.
                                        pri = PriCli.GetType().GetProperties();
                                    }
                                    else
                                    {
                                        pri = PriPros.GetType().GetProperties();
                                    }
                                    foreach (PropertyInfo prop in pri)
                                    {

                                        // Names are compared case-insensitively. Each type branch
                                        // sets one property and breaks, so only the first match is
                                        // written.
                                        if (prop.Name.ToUpper() == sFieldWithValue.ToUpper())
                                        {
                                            // Each branch repeats the PriCli-or-PriPros choice and
                                            // uses the same conversions as the property path of
                                            // PreencheCamposUtilizador.
                                            if (prop.PropertyType.Name.ToUpper() == "DATETIME")
                                            {
                                                if (PriCli != null)
                                                {
                                                    prop.SetValue(PriCli, cConversions.sysMSSDateToDateTime(dtLinha[sFMField].ToString()));
                                                    break;
                                                }
                                                else
                                                {
                                                    prop.SetValue(PriPros, cConversions.sysMSSDateToDateTime(dtLinha[sFMField].ToString()));
                                                    break;
                                                }

                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "DOUBLE")
                                            {
                                                if (PriCli != null)
                                                {
                                                    prop.SetValue(PriCli, cConversions.sysStringToDouble(dtLinha[sFMField].ToString()));
                                                    break;
                                                }
                                                else
                                                {
                                                    prop.SetValue(PriPros, cConversions.sysStringToDouble(dtLinha[sFMField].ToString()));
                                                    break;
                                                }
                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "INT64")
                                            {
                                                if (PriCli != null)
                                                {
                                                    prop.SetValue(PriCli, cConversions.sysStringToInt(dtLinha[sFMField].ToString()));
                                                    break;
                                                }
                                                else
                                                {
                                                    prop.SetValue(PriPros, cConversions.sysStringToInt(dtLinha[sFMField].ToString()));
                                                    break;
                                                }
                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "BOOLEAN")
                                            {
                                                if (PriCli != null)
                                                {
                                                    // Any nonzero parsed integer sets true, so "1" gives
                                                    // true and "0" gives false.
                                                    prop.SetValue(PriCli, cConversions.sysStringToInt(dtLinha[sFMField].ToString()) != 0);
                                                    break;
                                                }
                                                else
                                                {
                                                    prop.SetValue(PriPros, cConversions.sysStringToInt(dtLinha[sFMField].ToString()) != 0);
                                                    break;
                                                }

                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "DECIMAL")
                                            {
                                                if (PriCli != null)
                                                {
                                                    prop.SetValue(PriCli, cConversions.sysStringToDecimal(dtLinha[sFMField].ToString()));
                                                    break;
                                                }
                                                else
                                                {
                                                    prop.SetValue(PriPros, cConversions.sysStringToDecimal(dtLinha[sFMField].ToString()));
                                                    break;
                                                }
                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "INT32")
                                            {
                                                if (PriCli != null)
                                                {
                                                    prop.SetValue(PriCli, cConversions.sysStringToInt(dtLinha[sFMField].ToString()));
                                                    break;
                                                }
                                                else
                                                {
                                                    prop.SetValue(PriPros, cConversions.sysStringToInt(dtLinha[sFMField].ToString()));
                                                    break;
                                                }
                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "MONEY")
                                            {
                                                if (PriCli != null)
                                                {
                                                    prop.SetValue(PriCli, cConversions.sysStringToDecimal(dtLinha[sFMField].ToString()));
                                                    break;
                                                }
                                                else
                                                {
                                                    prop.SetValue(PriPros, cConversions.sysStringToDecimal(dtLinha[sFMField].ToString()));
                                                    break;
                                                }
                                            }
                                            else if (prop.PropertyType.Name.ToUpper() == "NUMERIC")
                                            {
                                                if (PriCli != null)
                                                {
                                                    prop.SetValue(PriCli, cConversions.sysStringToDecimal(dtLinha[sFMField].ToString()));
                                                    break;
                                                }
                                                else
                                                {
                                                    prop.SetValue(PriPros, cConversions.sysStringToDecimal(dtLinha[sFMField].ToString()));
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // String properties and any type not listed above
                                                // get the raw text. If the property is not a string,
                                                // SetValue throws and the catch ends the run.
                                                if (PriCli != null)
                                                {
                                                    prop.SetValue(PriCli, dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                                else
                                                {
                                                    prop.SetValue(PriPros, dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The CDU_ field is found by an exact, case-sensitive name in
                                    // the entity's collection. If no entry has that name, no value
                                    // is written.
                                    foreach (StdBE100.StdBECampo itemCampoUtil in objStdCampUtil)
                                    {
                                        if (itemCampoUtil.Nome == sFieldWithValue)
                                        {
                                            // A date definition converts the source text with
                                            // sysMSSDateToDateTime before it is assigned.
                                            if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiData)
                                            {
                                                if (PriCli != null)
                                                {
                                                    PriCli.CamposUtil[sFieldWithValue].Valor = cConversions.sysMSSDateToDateTime(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                                else
                                                {
                                                    PriPros.CamposUtil[sFieldWithValue].Valor = cConversions.sysMSSDateToDateTime(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiFloat)
                                            {
                                                // Float, Moeda, Numerico and Percentagem all use the
                                                // decimal helper.
                                                if (PriCli != null)
                                                {
                                                    PriCli.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToDecimal(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                                else
                                                {
                                                    PriPros.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToDecimal(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiLong)
                                            {
                                                // Long and Inteiro both use sysStringToInt.
                                                if (PriCli != null)
                                                {
                                                    PriCli.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToInt(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                                else
                                                {
                                                    PriPros.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToInt(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiInteiro)
                                            {
                                                if (PriCli != null)
                                                {
                                                    PriCli.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToInt(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                                else
                                                {
                                                    PriPros.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToInt(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiMoeda)
                                            {
                                                if (PriCli != null)
                                                {
                                                    PriCli.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToDecimal(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                                else
                                                {
                                                    PriPros.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToDecimal(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiBooleano)
                                            {
                                                if (PriCli != null)
                                                {
                                                    // Booleano stores the parsed integer, not a bool.
                                                    PriCli.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToInt(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                                else
                                                {
                                                    PriPros.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToInt(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiNumerico)
                                            {
                                                if (PriCli != null)
                                                {
                                                    PriCli.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToDecimal(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                                else
                                                {
                                                    PriPros.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToDecimal(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiPercentagem)
                                            {
                                                if (PriCli != null)
                                                {
                                                    PriCli.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToDecimal(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                                else
                                                {
                                                    PriPros.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToDecimal(dtLinha[sFMField].ToString());
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // A definition of any other type receives the raw
                                                // source string.
                                                if (PriCli != null)
                                                {
                                                    PriCli.CamposUtil[sFieldWithValue].Valor = dtLinha[sFMField].ToString();
                                                    break;
                                                }
                                                else
                                                {
                                                    PriPros.CamposUtil[sFieldWithValue].Valor = dtLinha[sFMField].ToString();
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                    // Reached only when no exception occurred, so true means the rows were
                    // processed, not that any value was written.
                    lRet = true;
                }
            }
            catch (Exception ex)
            {
                // Values assigned before the failure stay on the entity, and the remaining rows
                // are not processed.
                sMsg = "Ocorreu um erro ao integrar os campos de utilizador na tabela (MS" + sTable + "): " + ex.Message;
            }
            return lRet;
        }


        /// <summary>
        /// Same process as PreencheCamposUtilizadorEnt, applied to a sales document. List and CDU_
        /// targets go into Pridoc.CamposUtil by name, other single targets go to Pridoc's
        /// properties by reflection, and no module filter is applied. Returns true whenever map
        /// rows exist and the loop finishes without an exception.
        /// </summary>
        public static bool PreencheCamposUtilizadorVNDCab(ref VndBEDocumentoVenda Pridoc, System.Data.DataRow dtLinha, string sTable, cSQLiteDatabase database, string sMSSProductVersion, out string sMsg)
        {
            sMsg = "";
            bool lRet = false;
            try
            {
                // The same two driver loads as in the other methods, repeated on every call.
                cDriver.pLoadSalesmanSync(out sMsg);
                cDriver.pLoadFieldMaps(sMSSProductVersion, MSSDatabase.cDatabase.ERPs.Primavera_V10, true);






                var rowsCampUtil = cDriver.pGetCamposUtilizadorTable(sTable, out sMsg);
                StdBE100.StdBECampos objStdCampUtil = null;
                // This is read before the rows are checked, so a null Pridoc throws here and is
                // reported through sMsg even when the table has no map rows.
                objStdCampUtil = Pridoc.CamposUtil;

                if (rowsCampUtil != null && rowsCampUtil.Length > 0)
                {
                    string sFMField = "";
                    string sFieldWithValue = "";
                    int n = 0;
                    foreach (var row in rowsCampUtil)
                    {


                        sFMField = cDriver.pGetMSSField(row, sTable);
                        string sMSSValue = row["FMDefValue"].ToString();
                        // Cleared per row so a name from the previous row cannot carry over.
                        sFieldWithValue = "";

                        // A row is skipped unless the target is non-empty with a dot after its
                        // first character and the source column holds a non-empty string; DBNull
                        // counts as empty.
                        if (sMSSValue != "" && sMSSValue.IndexOf(".") > 0 && dtLinha[sFMField].ToString() != "")
                        {
                            n = sMSSValue.Count(o => o == cStrings.sMSSSEPACL);
                            if (n > 0)
                            {
                                // Target piece i is paired with source piece i, for positions 1 to
                                // n, where n is the number of separators in the target.
                                for (int i = 1; i <= n; i++)
                                {
                                    sFieldWithValue = cStrings.sysExtractString(sMSSValue, i, cStrings.sMSSSEPACL);
                                    if (sFieldWithValue != "" && sFieldWithValue.IndexOf(".") > 0)
                                    {
                                        sFieldWithValue = sFieldWithValue.Substring(sFieldWithValue.IndexOf(".") + 1, (sFieldWithValue.Length - (sFieldWithValue.IndexOf(".") + 1)));
                                        // List pieces are stored as strings into the existing user
                                        // field of that name, with no type conversion.
                                        Pridoc.CamposUtil[sFieldWithValue].Valor = cStrings.sysExtractString(dtLinha[sFMField].ToString(), i, cStrings.sMSSSEPACL);
                                    }
                                }
                            }
                            else
                            {
                                // Everything after the first dot becomes the field name. Only
                                // names that start with exactly "CDU_" are treated as user fields.
                                sFieldWithValue = sMSSValue.Substring(sMSSValue.IndexOf(".") + 1, (sMSSValue.Length - (sMSSValue.IndexOf(".") + 1)));
                                if (cStrings.sysLeft(sFieldWithValue, 4) != "CDU_")
                                {

                                    // Properties are read from Pridoc's runtime type on every row
                                    // that reaches this branch, and names are compared
                                    // case-insensitively.
                                    foreach (PropertyInfo propvend in Pridoc.GetType().GetProperties())
                                    {
                                        if (propvend.Name.ToUpper() == sFieldWithValue.ToUpper())
                                        {
                                            // The type is chosen from the CLR type name. Money
                                            // and Numeric never match a CLR type name, and other
                                            // unmatched types receive a string.
                                            if (propvend.PropertyType.Name.ToUpper() == "DATETIME")
                                            {
                                                propvend.SetValue(Pridoc, cConversions.sysMSSDateToDateTime(dtLinha[sFMField].ToString()));
                                                break;
                                            }
                                            else if (propvend.PropertyType.Name.ToUpper() == "DOUBLE")
                                            {
                                                propvend.SetValue(Pridoc, cConversions.sysStringToDouble(dtLinha[sFMField].ToString()));
                                                break;
                                            }
                                            else if (propvend.PropertyType.Name.ToUpper() == "INT64")
                                            {
                                                propvend.SetValue(Pridoc, cConversions.sysStringToInt(dtLinha[sFMField].ToString()));
                                                break;
                                            }
                                            else if (propvend.PropertyType.Name.ToUpper() == "BOOLEAN")
                                            {
                                                // A nonzero parsed integer sets true, so "0" gives
                                                // false.
                                                propvend.SetValue(Pridoc, cConversions.sysStringToInt(dtLinha[sFMField].ToString()) != 0);
                                                break;
                                            }
                                            else if (propvend.PropertyType.Name.ToUpper() == "DECIMAL")
                                            {
                                                propvend.SetValue(Pridoc, cConversions.sysStringToDecimal(dtLinha[sFMField].ToString()));
                                                break;
                                            }
                                            else if (propvend.PropertyType.Name.ToUpper() == "INT32")
                                            {
                                                propvend.SetValue(Pridoc, cConversions.sysStringToInt(dtLinha[sFMField].ToString()));
                                                break;
                                            }
                                            else if (propvend.PropertyType.Name.ToUpper() == "MONEY")
                                            {
                                                propvend.SetValue(Pridoc, cConversions.sysStringToDecimal(dtLinha[sFMField].ToString()));
                                                break;
                                            }
                                            else if (propvend.PropertyType.Name.ToUpper() == "NUMERIC")
                                            {
                                                propvend.SetValue(Pridoc, cConversions.sysStringToDecimal(dtLinha[sFMField].ToString()));
                                                break;
                                            }
                                            else
                                            {
                                                propvend.SetValue(Pridoc, dtLinha[sFMField].ToString());
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The declared type comes from the first entry in
                                    // Pridoc.CamposUtil with exactly this name. A name with no
                                    // entry is not assigned.
                                    foreach (StdBE100.StdBECampo itemCampoUtil in objStdCampUtil)
                                    {
                                        if (itemCampoUtil.Nome == sFieldWithValue)
                                        {
                                            if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiData)
                                            {
                                                // Dates go through sysMSSDateToDateTime before being
                                                // stored.
                                                Pridoc.CamposUtil[sFieldWithValue].Valor = cConversions.sysMSSDateToDateTime(dtLinha[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiFloat)
                                            {
                                                // Float, Moeda, Numerico and Percentagem are
                                                // converted with sysStringToDecimal.
                                                Pridoc.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToDecimal(dtLinha[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiLong)
                                            {
                                                // Long and Inteiro are converted with
                                                // sysStringToInt.
                                                Pridoc.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToInt(dtLinha[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiInteiro)
                                            {
                                                Pridoc.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToInt(dtLinha[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiMoeda)
                                            {
                                                Pridoc.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToDecimal(dtLinha[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiBooleano)
                                            {
                                                // Booleano stores the parsed integer rather than a
                                                // bool.
                                                Pridoc.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToInt(dtLinha[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiNumerico)
                                            {
                                                Pridoc.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToDecimal(dtLinha[sFMField].ToString());
                                                break;
                                            }
                                            else if (itemCampoUtil.Tipo == StdBETipos.EnumTipoCampo.ettiPercentagem)
                                            {
                                                Pridoc.CamposUtil[sFieldWithValue].Valor = cConversions.sysStringToDecimal(dtLinha[sFMField].ToString());
                                                break;
                                            }
                                            else
                                            {
                                                // Any other declared type receives the raw source
                                                // string.
                                                Pridoc.CamposUtil[sFieldWithValue].Valor = dtLinha[sFMField].ToString();
                                                break;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                    // True once every map row has been processed, even if none of them wrote a
                    // value.
                    lRet = true;
                }
            }
            catch (Exception ex)
            {
                // Values already written to Pridoc before the failure stay in place, and later
                // rows are not processed.
                sMsg = "Ocorreu um erro ao integrar os campos de utilizador na tabela (MS" + sTable + "): " + ex.Message;
            }
            return lRet;
        }

        #endregion
    }
}
