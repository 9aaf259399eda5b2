/*
 * Turns an external stock document, given as a header row (DCC), its line rows (DCL) and an
 * optional table of per-line lot and serial rows (DCT), into a Primavera inventory transfer and
 * saves it inside an ERP transaction. pDocStock first handles cancelled documents by only
 * advancing the series numerator. Otherwise it checks the number, opens a transaction and builds
 * the header. For each line it resolves lots and serials, warehouses, units and user fields, then
 * saves, re-reads, commits and optionally prints. Any exception becomes the message in sMsg and
 * rolls back an open transaction. CamposUtilDocDesbloqueados separately sets one configured
 * logical user field on a sales document.
 */
using BasBE100;
using ErpBS100;
using InvBE100;
using MSSDatabase;
using MSSDUtils;
using SQLiteUtils;
using StdBE100;
using System;
using System.Data;
using System.Linq;

namespace SolsaVio
{
    public partial class cPrimavera
    {
        /// <summary>
        /// Returns true only when sMsg is empty at the end, so every failure, from a thrown
        /// exception or from a message returned by a Primavera call, ends as false with the text in
        /// sMsg. The header must carry DCCTPD, DCCSER, a numeric DCCNDC and DCCDTA plus DCCHOR that
        /// together parse as a date and time.
        /// </summary>
        public static bool pDocStock(DataRow dtDCC, DataRow[] dtDCL, DataTable dtDCT, DataTable dtDCG, DataRow drCurrentSalesman,
            cSQLiteDatabase srv_database, string sMSSProductVersion, out string sMsg)
        {
            // Holds the DCT row matched to the current line, or null when the line has no lot or
            // serial data; lot creation below depends on it.
            DataRow drDCT = null;
            sMsg = "";
            // Tracks whether a transaction is open, so the catch only rolls back one that this
            // method started and not one already committed.
            bool bEmTransaccao = false;
            try
            {
                // Rows coming from a table named RCC are rejected before anything is written.
                if (dtDCC.Table.TableName == "RCC")
                {
                    throw new System.Exception("Erro de conferência de categoria de documento. Existem recibos configurados com categoria diferente de Recibo");
                }

                // Loads the document configuration whose DOCDirection, DOCArmazem and DOCImprime
                // fields steer warehouses and printing; its error message is only acted on after
                // the cancellation branch.
                DataRow drDoc = MSSDriver.cDriver.pGetDocumentByMSSCode(dtDCC["DCCTPD"].ToString(), out sMsg);

                // A cancelled document creates nothing; when its number is exactly the series'
                // next number, the numerator is advanced to it. Example: next number 15 and DCCNDC
                // 15 updates the numerator at the document date; DCCNDC 17 changes nothing. Both
                // cases return true.
                if (dtDCC["DCCANU"].ToString() == "S")
                {
                    if (PrimaveraApp.Base.Series.ProximoNumero("S", dtDCC["DCCTPD"].ToString(), dtDCC["DCCSER"].ToString(), false) == int.Parse(dtDCC["DCCNDC"].ToString()))
                    {
                        PrimaveraApp.Base.Series.ActualizaNumerador("S", dtDCC["DCCTPD"].ToString(), dtDCC["DCCSER"].ToString(), int.Parse(dtDCC["DCCNDC"].ToString()),
                            cConversions.sysMSSDateTimeToDateTime(dtDCC["DCCDTA"].ToString() + dtDCC["DCCHOR"].ToString()));
                    }
                    return true;
                }
                if (sMsg != "")
                {
                    // Raised only for documents that are not cancelled, so a failed lookup never
                    // blocks the cancellation path.
                    throw new System.Exception(sMsg);
                }

                // From here until the commit, every write is undone by the catch if any step
                // throws.
                PrimaveraApp.IniciaTransaccao();
                bEmTransaccao = true;

                string sModuloOrigem = "C"; //SV
                string sTipoDocPri = dtDCC["DCCTPD"].ToString();
                string sSeriePri = dtDCC["DCCSER"].ToString();
                int iNumeroPri = int.Parse(dtDCC["DCCNDC"].ToString());

                // A next number above DCCNDC means that number is already taken. Example: next 20
                // and DCCNDC 18 throws; DCCNDC 25 passes, leaving a gap.
                if ((PrimaveraApp.Base.Series.ProximoNumero("S", sTipoDocPri, sSeriePri, false)) > iNumeroPri)
                {
                    throw new System.Exception("Já existe um documento com o mesmo número");
                }

                InvBE100.InvBEDocumentoTransf Doc = new InvBE100.InvBEDocumentoTransf();
                Doc.Tipodoc = sTipoDocPri;
                Doc.Serie = sSeriePri;
                // The date string and the time string are concatenated before conversion; the same
                // value becomes the stock date of every line.
                DateTime dtData = cConversions.sysMSSDateTimeToDateTime(dtDCC["DCCDTA"].ToString() + dtDCC["DCCHOR"].ToString());
                // The header fields assigned after this call override whatever it filled in, so
                // keep them below it.
                Doc = PrimaveraApp.Inventario.Transferencias.PreencheDadosRelacionados(Doc);
                Doc.Data = dtData;
                Doc.NumDoc = iNumeroPri;
                Doc.TipoEntidade = sModuloOrigem;
                // The branch code "000" must match the one later passed to Edita and
                // ImprimeDocumento, or the re-read and the print target a different document.
                string sFilial = "000";
                Doc.Filial = sFilial;
                // All three exchange rates are fixed at 1.
                double dCambio = 1.0;
                Doc.Cambio = dCambio;
                Doc.CambioMBase = dCambio;
                Doc.CambioMAlt = dCambio;
                Doc.Observacoes = dtDCC["DCCOBS"].ToString();


                // The origin warehouse is resolved once for the whole document. Direction "3" or
                // "2" with DOCArmazem "3" takes DCCARO; otherwise it extracts field 3 (direction
                // "3") or field 4 (direction "2") of USRACL split by sMSSSEPACL. Any other
                // direction leaves it empty.
                string sArmazemOrigem = "";

                if (drDoc["DOCDirection"].ToString() == "3") //documento de saida pode utilizar o armazem da MSS ou armazem do documento externo
                {
                    if (drDoc["DOCArmazem"].ToString() == "3")
                    {
                        sArmazemOrigem = dtDCC["DCCARO"].ToString();
                    }
                    else
                    {
                        sArmazemOrigem = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 3, cStrings.sMSSSEPACL);
                    }
                }
                if (drDoc["DOCDirection"].ToString() == "2") //documento de entrada pode utilizar o armazem da MSS ou armazem do documento externo
                {
                    if (drDoc["DOCArmazem"].ToString() == "3")
                    {
                        sArmazemOrigem = dtDCC["DCCARO"].ToString();
                    }
                    else
                    {
                        sArmazemOrigem = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, cStrings.sMSSSEPACL);
                    }
                }
                if (drDoc["DOCDirection"].ToString() == "1") //documento interno
                {
                    // Direction "1" aborts the whole document; the same check is repeated for
                    // every line.
                    throw new System.Exception("A Direção do documento não pode estar preenchida com o valor nenhum");
                }

                // The header's existing user fields are passed as the source and a new collection
                // is filled from the DCC row; Doc's collection is replaced only when at least one
                // field was produced.
                StdBECampos oCamposUtilCab = new StdBECampos();
                StdBECampos oCamposUtilCabSource = Doc.CamposUtil;
                if (PreencheCamposUtilizador(dtDCC, ref oCamposUtilCab, ref oCamposUtilCabSource, Doc, Doc.GetType().GetProperties(), "DCC", srv_database, sMSSProductVersion, "S", out sMsg))
                {
                    if (oCamposUtilCab.NumItens > 0)
                    {
                        Doc.CamposUtil = oCamposUtilCab;
                    }
                }
                // The message is checked regardless of the return value, so a failure reported
                // only through sMsg still aborts and rolls back.
                if(sMsg != "")
                {
                    throw new System.Exception(sMsg);
                }

                // Matches DCT rows to a DCL line by exercise, type, series, number and line; the
                // placeholders are filled with the DCL row's own key values.
                string FilterDCT = "DCTEXR = '{0}' AND DCTTPD = '{1}' AND DCTSER = '{2}' AND DCTNDC = '{3}' AND DCTLIN = '{4}'";

                int linha = 0;
                DataRow[] rowsLot = null;
                string sLoteSaida;
                string sNserieSaida;
                DateTime dataFabrico;
                DateTime dataValidade;
                string sCodigoForn = "";
                string sMorada = "";
                StdBECampos oCamposUtilLin;
                BasBE100.BasBEArtigo oArtigo = null;
                BasBE100.BasBENumeroSerie oNumeroSerie = null;
                BasBE100.BasBENumerosSerie oNumerosSerie = null;

                // Used as the Modulo of every serial number entry built below.
                string sNumerosSerieArt = "S";
                // drDCT, lot, serial and the serial list are reset on every line so values from
                // the previous line never carry over.
                foreach (System.Data.DataRow row in dtDCL)
                {
                    drDCT = null;
                    sLoteSaida = "";
                    sNserieSaida = "";
                    oNumerosSerie = null;

                    string sCodArtigo = row["DCLART"].ToString();
                    // The article's serial tracking, output formula, last cost price, type,
                    // description and suggested warehouse all feed the two transfer lines.
                    oArtigo = PrimaveraApp.Base.Artigos.Edita(sCodArtigo);


                    // With no DCT table, every line goes through with empty lot and serial.
                    if (dtDCT != null)
                    {
                        rowsLot = dtDCT.Select(string.Format(FilterDCT, row["DCLEXR"].ToString(), row["DCLTPD"].ToString(), row["DCLSER"].ToString(), row["DCLNDC"].ToString(), row["DCLLIN"].ToString()));
                        if (rowsLot != null && rowsLot.Count() > 0)
                        {
                            drDCT = rowsLot[0];

                            // When the item tracks serial numbers, every matching row with a
                            // serial adds one entry, so one line can carry several serials;
                            // sNserieSaida is cleared so the single-serial branch below does not
                            // add one again. In lot mode the first row's DCTLOT is the line's lot.
                            if (drDCT["DCTNSR"].ToString() != "" && oArtigo.TrataNumerosSerie)
                            {
                                oNumerosSerie = new BasBE100.BasBENumerosSerie();
                                foreach (DataRow row2 in rowsLot)
                                {
                                    sNserieSaida = row2["DCTNSR"].ToString();
                                    if(sNserieSaida != "")
                                    {
                                        oNumeroSerie = new BasBE100.BasBENumeroSerie();
                                        oNumeroSerie.NumeroSerie = sNserieSaida;
                                        oNumeroSerie.Modulo = sNumerosSerieArt;
                                        oNumerosSerie.Insere(oNumeroSerie);
                                    }
                                }                                
                                sNserieSaida = "";
                                if (cDatabase.pGetParValue("CFGLoteAsSerialNumber ") == "0")
                                    sLoteSaida = drDCT["DCTLOT"].ToString();
                            }
                            else if (rowsLot.Length == 1)
                            {
                                // Only one DCT row is allowed here, because only one lot or serial
                                // per line can be carried outside serial tracking.
                                drDCT = rowsLot[0];
                                // With "0" DCTLOT is the lot and DCTNSR the serial; otherwise
                                // DCTLOT holds the serial and the lot, if any, comes from DCTOBS.
                                if (cDatabase.pGetParValue("CFGLoteAsSerialNumber ") == "0")
                                {
                                    sLoteSaida = drDCT["DCTLOT"].ToString();
                                    sNserieSaida = drDCT["DCTNSR"].ToString();
                                }
                                else
                                {
                                    if (drDCT["DCTOBS"].ToString() != "" && drDCT["DCTOBS"].ToString() != null)
                                    {
                                        sLoteSaida = drDCT["DCTOBS"].ToString();
                                    }
                                    sNserieSaida = drDCT["DCTLOT"].ToString();
                                }
                            }
                            else if (rowsLot.Length > 1)
                            {
                                // Example: two DCT rows for a line whose article does not track
                                // serials land here and abort the whole document.
                                throw new System.Exception("Erro de configurações do MSS, deve ter configurado nas opções avançadas de documentos o parametro 'Um lote por linha' = Sim");
                            }
                        }
                    }



                    // Lots are created only when CFGCriaLoteDoc is "1" in lot mode and a DCT row
                    // was matched. The manufacturing date comes from DCTDTL, falling back to the
                    // document date, and the expiry date from DCTDVL. A lot is created only when
                    // it does not already exist.
                    if (cDatabase.pGetParValue("CFGCriaLoteDoc") == "1" && cDatabase.pGetParValue("CFGLoteAsSerialNumber ") == "0")
                    {
                        if (drDCT != null)
                        {
                            try
                            {
                                if (drDCT["DCTDTL"].ToString() != "")
                                {
                                    dataFabrico = cConversions.sysMSSDateToDateTime(drDCT["DCTDTL"].ToString());
                                }
                                else
                                {
                                    dataFabrico = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                                }

                                dataValidade = cConversions.sysMSSDateToDateTime(drDCT["DCTDVL"].ToString());

                                if (PrimaveraApp.Inventario.ArtigosLotes.Existe(sCodArtigo, sLoteSaida) == false)
                                {
                                    // sLoteSaida is passed by reference, so the value left by
                                    // CriaLote is what both transfer lines receive.
                                    PrimaveraApp.Base.Artigos.CriaLote(sCodArtigo, ref sLoteSaida, sLoteSaida, dataFabrico, dataValidade, sCodigoForn, sMorada);
                                }
                            }
                            catch (System.Exception ex)
                            {
                                // Only the message is kept; the outer catch turns it into sMsg and
                                // rolls back.
                                throw new System.Exception(ex.Message);
                            }
                        }
                    }


                    linha += 1;
                    // Unlike the origin, the destination is resolved per line because one branch
                    // depends on the article. Direction "3" with DOCArmazem "3" takes DCCARD, else
                    // USRACL field 4. Direction "2" takes DCCARD for DOCArmazem "3", USRACL field
                    // 3 for "1", and otherwise the article's ArmazemSugestao.
                    string sArmazemDestino = "";

                    if (drDoc["DOCDirection"].ToString() == "3") //documento de saida pode utilizar o armazem da MSS ou armazem do documento externo
                    {
                        if (drDoc["DOCArmazem"].ToString() == "3")
                        {
                            sArmazemDestino = dtDCC["DCCARD"].ToString();
                        }
                        else
                        {
                            sArmazemDestino = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, cStrings.sMSSSEPACL);
                        }
                    }
                    if (drDoc["DOCDirection"].ToString() == "2") //documento de entrada pode utilizar o armazem da MSS ou armazem do documento externo
                    {
                        if (drDoc["DOCArmazem"].ToString() == "3")
                        {
                            sArmazemDestino = dtDCC["DCCARD"].ToString();
                        }
                        else if(drDoc["DOCArmazem"].ToString() == "1")
                        {
                            sArmazemDestino = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 3, cStrings.sMSSSEPACL);
                        }
                        else
                        {
                            sArmazemDestino = oArtigo.ArmazemSugestao;
                        }
                    }
                    if (drDoc["DOCDirection"].ToString() == "1") //documento interno
                    {
                        throw new System.Exception("A Direção do documento não pode estar preenchida com o valor nenhum");
                    }




                    // DCLQT2 is the quantity sent on both lines; together with DCLQTD it gives the
                    // conversion factor below.
                    double dQuantidade = cConversions.sysStringToDouble(row["DCLQT2"].ToString());

                    string sFormula = oArtigo.FormulaSaidas;
                    double fVariavelA = 0.0;
                    double fVariavelB = 0.0;
                    double fVariavelC = 0.0;

                    // Formula variables stay 0 unless the article has an output formula, in which
                    // case they are 1 and QuantFormula is set to the quantity.
                    if (sFormula != "")
                    {
                        fVariavelA = 1.0;
                        fVariavelB = 1.0;
                        fVariavelC = 1.0;
                    }

                    // Both lines are valued at the article's last cost price.
                    double Pvp = oArtigo.PCUltimo;
                    InvBE100.InvBELinhaOrigemTransf oLinhaOrigemTransf = new InvBELinhaOrigemTransf();
                    InvBE100.InvBELinhaDestinoTransf oLinhaDestinoTransf = new InvBELinhaDestinoTransf();

                    // The line type of both lines comes from the article's type record.
                    BasBE100.BasBETipoArtigo oTipoArtigo = PrimaveraApp.Base.TiposArtigo.Edita(oArtigo.TipoArtigo);

                    oLinhaOrigemTransf.Artigo = row["DCLART"].ToString();
                    oLinhaOrigemTransf.Descricao = oArtigo.Descricao;
                    // The location is set to the same code as the warehouse.
                    oLinhaOrigemTransf.Armazem = sArmazemOrigem;
                    oLinhaOrigemTransf.Localizacao = sArmazemOrigem;
                    oLinhaOrigemTransf.Lote = sLoteSaida;
                    oLinhaOrigemTransf.Quantidade = dQuantidade;
                    oLinhaOrigemTransf.PrecUnit = Pvp;
                    oLinhaOrigemTransf.VariavelA = fVariavelA;
                    oLinhaOrigemTransf.VariavelB = fVariavelB;
                    oLinhaOrigemTransf.VariavelC = fVariavelC;
                    // Stock moves between the "DISP" state on both sides.
                    oLinhaOrigemTransf.INV_EstadoOrigem = "DISP";
                    oLinhaOrigemTransf.TipoLinha = oTipoArtigo.TipoLinha;


                    oLinhaDestinoTransf.Artigo = row["DCLART"].ToString();
                    oLinhaDestinoTransf.Armazem = sArmazemDestino;
                    oLinhaDestinoTransf.Localizacao = sArmazemDestino;
                    oLinhaDestinoTransf.Lote = sLoteSaida;
                    oLinhaDestinoTransf.Quantidade = dQuantidade;
                    oLinhaDestinoTransf.PrecUnit = Pvp;
                    oLinhaDestinoTransf.VariavelA = fVariavelA;
                    oLinhaDestinoTransf.VariavelB = fVariavelB;
                    oLinhaDestinoTransf.VariavelC = fVariavelC;
                    oLinhaDestinoTransf.INV_EstadoDestino = "DISP";
                    oLinhaDestinoTransf.TipoLinha = oTipoArtigo.TipoLinha;

                    if (sFormula != "")
                    {
                        oLinhaOrigemTransf.QuantFormula = dQuantidade;
                        oLinhaDestinoTransf.QuantFormula = dQuantidade;
                    }
                    // A factor of 1 is the default, kept when the unit is empty or matches both
                    // DCLUND and the article's base unit.
                    oLinhaOrigemTransf.DataStock = dtData;
                    oLinhaOrigemTransf.FactorConv = 1.0;
                    oLinhaDestinoTransf.DataStock = dtData;
                    oLinhaDestinoTransf.FactorConv = 1.0;

                    // The article is read again here only for its base unit.
                    string sUnidadeBaseArtigo = PrimaveraApp.Base.Artigos.Edita(row["DCLART"].ToString()).UnidadeBase;
                    if (row["DCLUN2"].ToString() != "")
                    {
                        // Units are set when the parameter is on, or when DCLUN2 differs from
                        // DCLUND or from the article's base unit.
                        if (cDatabase.pGetParValue("CFGIntegraPelaUnidadeBase") == "1" || row["DCLUND"].ToString() != row["DCLUN2"].ToString() || sUnidadeBaseArtigo != row["DCLUN2"].ToString())
                        {
                            oLinhaOrigemTransf.Unidade = row["DCLUN2"].ToString();
                            oLinhaDestinoTransf.Unidade = row["DCLUN2"].ToString();

                            // With the parameter on, the unit becomes the article's base unit. The
                            // factor comes from the article's own unit conversions, and the
                            // general conversion table is used when that lookup returns 0.
                            if (cDatabase.pGetParValue("CFGIntegraPelaUnidadeBase") == "1")
                            {
                                //Quando está activo este parâmetro, as unidades que forem passadas podem ser quaisquer,
                                //pois o sistema vai buscar as unidades correctas com base na quantidade total do documento, não usando as unidades enviadas pelo cliente.
                                string sAttributeName;
                                sAttributeName = "UnidadeBase";
                                string sUnidadeBase = PrimaveraApp.Base.Artigos.DaValorAtributo(sCodArtigo, sAttributeName);
                                sAttributeName = "FactorConversao";
                                if (sUnidadeBase != row["DCLUN2"].ToString())
                                {
                                    //vai buscar o factor de conversão
                                    oLinhaOrigemTransf.Unidade = sUnidadeBase;
                                    oLinhaDestinoTransf.Unidade = sUnidadeBase;
                                    // The attribute value is cast straight to double, so the
                                    // lookup must return a numeric value.
                                    double dFactConv = (double)PrimaveraApp.Base.ArtigosUnidades.DaValorAtributo(sCodArtigo, row["DCLUN2"].ToString(), sUnidadeBase, sAttributeName);

                                    if (dFactConv == 0)
                                    {
                                        dFactConv = (double)PrimaveraApp.Base.UnidadesConversao.DaValorAtributo(row["DCLUN2"].ToString(), sUnidadeBase, sAttributeName);
                                    }

                                    oLinhaDestinoTransf.FactorConv = dFactConv;
                                    oLinhaOrigemTransf.FactorConv = dFactConv;
                                }
                            }
                            else
                            {
                                // Otherwise the factor is DCLQTD divided by DCLQT2; example:
                                // DCLQTD 12 and DCLQT2 1 gives 12 on both lines.
                                oLinhaOrigemTransf.FactorConv = cConversions.sysStringToDouble(row["DCLQTD"].ToString()) / cConversions.sysStringToDouble(row["DCLQT2"].ToString());
                                oLinhaDestinoTransf.FactorConv = cConversions.sysStringToDouble(row["DCLQTD"].ToString()) / cConversions.sysStringToDouble(row["DCLQT2"].ToString());
                            }
                        }
                    }

                    // A list built in serial tracking mode takes precedence; otherwise a single
                    // serial, if any, is wrapped in a one-item list. The same list object is
                    // assigned to both lines.
                    if (oNumerosSerie != null && oNumerosSerie.NumItens > 0)
                    {
                        oLinhaOrigemTransf.NumerosSerie = oNumerosSerie;
                        oLinhaDestinoTransf.NumerosSerie = oNumerosSerie;
                    }
                    else if (sNserieSaida != "")
                    {
                        oNumeroSerie = new BasBE100.BasBENumeroSerie();
                        oNumeroSerie.NumeroSerie = sNserieSaida;
                        oNumeroSerie.Modulo = sNumerosSerieArt;
                        oNumerosSerie = new BasBE100.BasBENumerosSerie();
                        oNumerosSerie.Insere(oNumeroSerie);

                        oLinhaOrigemTransf.NumerosSerie = oNumerosSerie;
                        oLinhaDestinoTransf.NumerosSerie = oNumerosSerie;
                    }

                    // The conversion factor is rounded to 2 decimal places on both lines.
                    int iNumCasasFactorConv = 2;
                    oLinhaOrigemTransf.ArredFConv = iNumCasasFactorConv;
                    oLinhaDestinoTransf.ArredFConv = iNumCasasFactorConv;

                    oCamposUtilLin = new StdBECampos();
                    StdBECampos oCamposUtilLinSource = oLinhaOrigemTransf.CamposUtil;
                    // The DCL row's user fields are matched against the destination line's
                    // properties, but the result is assigned to the origin line only.
                    if (PreencheCamposUtilizador(row, ref oCamposUtilLin, ref oCamposUtilLinSource, oLinhaDestinoTransf, oLinhaDestinoTransf.GetType().GetProperties(), "DCL", srv_database, sMSSProductVersion, "S", out sMsg))
                    {
                        if (oCamposUtilLin.NumItens > 0)
                        {
                            oLinhaOrigemTransf.CamposUtil = oCamposUtilLin;
                        }
                    }

                    if(sMsg != "")
                    {
                        throw new System.Exception(sMsg);
                    }

                    // Each DCL row yields exactly one origin line carrying exactly one destination
                    // line.
                    oLinhaOrigemTransf.LinhasDestino.Add(oLinhaDestinoTransf);
                    Doc.LinhasOrigem.Insere(oLinhaOrigemTransf);
                }

                // Saves the document; an error that comes back only as a message is thrown so the
                // transaction is rolled back.
                PrimaveraApp.Inventario.Transferencias.Actualiza(Doc, ref sMsg);
                if (sMsg != "")
                {
                    throw new System.Exception(sMsg);
                }

                //Para actualizar os valores nos campos de gestão
                Doc = PrimaveraApp.Inventario.Transferencias.Edita(sTipoDocPri, iNumeroPri, sFilial, sSeriePri);

                // The transaction is committed before printing, so a printing failure reaches the
                // catch with nothing to roll back: the document stays saved and the failure is
                // reported.
                PrimaveraApp.TerminaTransaccao();
                // Cleared right after the commit so a later failure does not try to roll back a
                // committed transaction.
                bEmTransaccao = false;

                //para não escrever no arquivo de erros se nao der erro global
                sMsg = "";

                // Printing happens only when DOCImprime is "1"; a print error makes the method
                // return false even though the document is already saved.
                if (drDoc["DOCImprime"].ToString() == "1")
                {
                    PrimaveraApp.Inventario.Transferencias.ImprimeDocumento(sTipoDocPri, iNumeroPri, sFilial, sSeriePri, 0, "", false, "");
                }
            }
            catch (System.Exception ex)
            {
                sMsg = ex.Message;
                // Rollback happens only while the flag is set, that is, between IniciaTransaccao
                // and TerminaTransaccao.
                if (bEmTransaccao) PrimaveraApp.DesfazTransaccao();
            }

            return (sMsg == "");
        }

        /// <summary>
        /// Sets the user field named by CFGPriIntDocCliBlockUserField to logical 1 on the given
        /// sales document, replacing its whole user field collection with this single field. An
        /// empty parameter leaves the document untouched, and any exception is returned in sMsg
        /// instead of thrown.
        /// </summary>
        public static void CamposUtilDocDesbloqueados(VndBE100.VndBEDocumentoVenda PriDoc, out string sMsg)
        {
            string sCampoUtil = "";

            sMsg = "";
            try
            {
                sCampoUtil = cDatabase.pGetParValue("CFGPriIntDocCliBlockUserField");

                // An empty parameter value means no field is configured, so the document is left
                // unchanged.
                if (sCampoUtil != "")
                {
                    StdBECampo oCampoUtil = null;
                    StdBECampos oCamposUtil = new StdBECampos();
                    oCampoUtil = new StdBECampo();
                    oCampoUtil.Nome = sCampoUtil;
                    // The field is typed as logical, so 1 is written as a true value.
                    oCampoUtil.Tipo = StdBETipos.EnumTipoCampo.tipoLogico;
                    oCampoUtil.Valor = 1;
                    oCamposUtil.Insere(oCampoUtil);

                    if (oCamposUtil.NumItens > 0)
                    {
                        PriDoc.CamposUtil = oCamposUtil;
                    }

                    oCampoUtil = null;
                }
            }
            catch (System.Exception e)
            {
                // Errors are returned as text only; the caller must check sMsg, since no exception
                // leaves this method.
                sMsg = e.Message;
            }
        }
    }
}
