/*
 * Builds and saves a treasury document from either a current-account liquidation (mDocLiq) or a
 * sales document (DocVenda), plus the payment rows that came with them. The header takes its date,
 * entity, currency and totals from whichever source object is given. Its type and series come from
 * treasury parameters or document-type attributes. Each payment row becomes one treasury line
 * whose account, amount, dates and debit or credit side follow that payment type's bank-table
 * attributes. The document is then validated and written; any exception is caught and its message
 * returned through sMsg, and the methods return true only when sMsg ends up empty.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using MSSDUtils;
using MSSDatabase;
using MSSDriver;

namespace SolsaVio
{
    public partial class cPrimavera
    {
        #region Tesouraria

        /// <summary>
        /// Liquidation-only entry point: it passes null for DocVenda, so mDocLiq has to be non-null
        /// for the header fields to be filled.
        /// </summary>
        public static bool pDocTesouraria(CctBE100.CctBEDocumentoLiq mDocLiq, DataRow dtCab, DataRow[] dtPag, DataRow drCurrentSalesman, out string sMsg)
        {
            return pDocTesouraria(mDocLiq, dtCab, dtPag, drCurrentSalesman, out sMsg, null);
        }

        /// <summary>
        /// Either mDocLiq or DocVenda must be non-null, because the header copies from one or the
        /// other. When both are null, the dereference throws, is caught, and the method returns
        /// false with that message. dtCab is the matching header row: table "DCC" for sales and
        /// "RCC" for current accounts. dtPag holds the payment rows, and drCurrentSalesman supplies
        /// the cash and bank accounts.
        /// </summary>
        public static bool pDocTesouraria(CctBE100.CctBEDocumentoLiq mDocLiq, DataRow dtCab, DataRow[] dtPag, DataRow drCurrentSalesman, out string sMsg, VndBE100.VndBEDocumentoVenda DocVenda)
        {
            sMsg = "";

            try
            {
                string sValidacao = string.Empty;

                //Create document
                TesBE100.TesBEDocumentoTesouraria myDocumentoTesouraria = new TesBE100.TesBEDocumentoTesouraria();
                DataRow drTipoDocTes = null;

                // Only drTipoDocTes["DOCVndCli"] is read from this row, inside the payment loop.
                // When DocVenda is given, the lookup below overwrites this one with the sales type
                // DCCTPD.
                if (mDocLiq != null)
                {
                    drTipoDocTes = cDriver.pGetDocumentByMSSCode(mDocLiq.Tipodoc, out sMsg);
                }

                if (DocVenda != null)
                {
                    drTipoDocTes = cDriver.pGetDocumentByMSSCode(dtCab["DCCTPD"].ToString(), out sMsg);
                }

                //Documento de Venda
                DataRow drTipoDocVenda = null;
                // drTipoDocVenda is set only for a sales header. Its DOCCateg value "3" later
                // decides the origin module, the origin ID and the wording of the notes.
                if (dtCab.Table.TableName == "DCC")
                {
                    drTipoDocVenda = cDriver.pGetDocumentByMSSCode(dtCab["DCCTPD"].ToString(), out sMsg);
                }

                //Tipo Doc Tesouraria from Lancamento Rapido Parametros
                string sDocTes = PrimaveraApp.Tesouraria.Parametros.Edita().LancRapidoBancosDocTes;

                //Tipo Doc Tesouraria from Documentos de Venda
                if (sDocTes == string.Empty)
                {
                    //Name Doc Tes
                    if (dtCab.Table.TableName == "RCC")
                    {
                        // Fallback when LancRapidoBancosDocTes is empty: the DocTesAGerar
                        // attribute of the current-account type (RCCTPD) or the sales type
                        // (DCCTPD) names the treasury type. If it is still empty, the method
                        // fails.
                        sDocTes = PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.DaValorAtributo(dtCab["RCCTPD"].ToString(), "DocTesAGerar");
                    }
                    else
                    {
                        sDocTes = PrimaveraApp.Vendas.TabVendas.DaValorAtributo(dtCab["DCCTPD"].ToString(), "DocTesAGerar");
                    }
                    //Existe Doc Tes?
                    if (sDocTes == string.Empty)
                    {
                        throw new Exception("Documento de Tesouraria não configurado [Lançamento Bancos].");
                    }
                }

                myDocumentoTesouraria.Tipodoc = sDocTes;

                // This date is used only to choose the default series below. It is the current
                // time unless a source document supplies one. DocVenda's DCCDTA wins over RCCDTA
                // when both sources are present, because it is assigned second.
                System.DateTime dtDocDate = System.DateTime.Now;

                if (mDocLiq != null && DocVenda == null)
                {
                    dtDocDate = cConversions.sysMSSDateToDateTime(dtCab["RCCDTA"].ToString());
                }

                if (DocVenda != null)
                {
                    dtDocDate = cConversions.sysMSSDateToDateTime(dtCab["DCCDTA"].ToString());
                }

                // The series is the default for module "B" and the chosen treasury type on
                // dtDocDate. The same series is used again below to read its TipoLancamento
                // attribute.
                string sSerie = PrimaveraApp.Base.Series.DaSerieDefeito("B", sDocTes, dtDocDate);
                myDocumentoTesouraria.Serie = sSerie;

                System.DateTime dtData = System.DateTime.Today;
                string stTipoEntidade = "";
                string stEntidade = "";
                string stFilial = "";
                string stMoeda = "";
                Boolean boFlagUEM = false;

                // The header's date, entity, branch, currency and base-currency flag are copied
                // from mDocLiq whenever it exists; only otherwise do they come from DocVenda.
                if (mDocLiq != null)
                {
                    dtData = mDocLiq.DataDoc;
                    stTipoEntidade = mDocLiq.TipoEntidade;
                    stEntidade = mDocLiq.Entidade;
                    stFilial = mDocLiq.Filial;
                    stMoeda = mDocLiq.Moeda;
                    boFlagUEM = mDocLiq.MoedaDaUEM;
                }
                else
                {
                    dtData = DocVenda.DataDoc;
                    stTipoEntidade = DocVenda.TipoEntidade;
                    stEntidade = DocVenda.Entidade;
                    stFilial = DocVenda.Filial;
                    stMoeda = DocVenda.Moeda;
                    boFlagUEM = DocVenda.MoedaDaUEM;
                }

                myDocumentoTesouraria.Data = dtData;
                myDocumentoTesouraria.TipoEntidade = stTipoEntidade;
                myDocumentoTesouraria.Entidade = stEntidade;
                myDocumentoTesouraria.Filial = stFilial;
                myDocumentoTesouraria.Moeda = stMoeda;
                myDocumentoTesouraria.MoedaUEM = boFlagUEM;

                // "V" is used only when the header is a sales document of category "3"; every
                // other case, including all liquidations, is marked "M".
                string stModulo = ((drTipoDocVenda != null && drTipoDocVenda["DOCCateg"].ToString() == "3") ? "V" : "M");
                myDocumentoTesouraria.ModuloOrigem = stModulo;

                double dbValorLiq = 0;
                double dbValorMov = 0;
                string sDocVendaGUID = "";

                // Both the debit total and the movement value equal the liquidation's ValorRec or
                // the sale's TotalDocumento. For a sale, the origin ID is linked only when its
                // category is "3".
                if (mDocLiq != null)
                {
                    dbValorLiq = mDocLiq.ValorRec;
                    dbValorMov = mDocLiq.ValorRec;
                    sDocVendaGUID = mDocLiq.ID;
                }
                else
                {
                    dbValorLiq = DocVenda.TotalDocumento;
                    dbValorMov = DocVenda.TotalDocumento;
                    if (drTipoDocVenda != null && drTipoDocVenda["DOCCateg"].ToString() == "3")
                        sDocVendaGUID = DocVenda.ID;
                }

                myDocumentoTesouraria.TotalDebito = dbValorLiq;
                myDocumentoTesouraria.ValorMovimento = dbValorMov;
                myDocumentoTesouraria.IdDocOrigem = sDocVendaGUID;

                //Observacoes
                string sObs = "Documento de " + (mDocLiq == null || (drTipoDocVenda != null && drTipoDocVenda["DOCCateg"].ToString() == "3") ? "Venda" : "Conta Corrente") + " " + (mDocLiq == null || (drTipoDocVenda != null && drTipoDocVenda["DOCCateg"].ToString() == "3") ? dtCab["DCCTPD"].ToString() : mDocLiq.Tipodoc) + " ";
                sObs += (mDocLiq == null || (drTipoDocVenda != null && drTipoDocVenda["DOCCateg"].ToString() == "3") ? dtCab["DCCSER"].ToString() + "/" + dtCab["DCCNDC"].ToString() : "Nº " + mDocLiq.NumDoc.ToString() + "/" + mDocLiq.Serie);
                myDocumentoTesouraria.Observacoes = sObs;

                //Tipo Lancamento
                string sTipoLanc = PrimaveraApp.Base.Series.DaValorAtributo("B", sDocTes, sSerie, "TipoLancamento");
                myDocumentoTesouraria.TipoLancamento = sTipoLanc;

                string sSalesMan = string.Empty;

                //Linhas do Pagamentos
                if (dtPag != null && dtPag.Length > 0)
                {
                    // Each payment row adds exactly one treasury line. Column names are the row's
                    // table name plus a suffix: for a table named P, the movement type is PTIP and
                    // the cash amount is PVLD.
                    foreach (DataRow drLinhaPag in dtPag)
                    {
                        string sDescricaoAtr = "Descricao";
                        string sNumDiasAtr = "NumDias";
                        string sTipoMvAtr = "TipoMv";
                        string sChequeAtr = "Cheque";
                        string sNumerarioAtr = "Numerario";
                        string sCartaoCreditoAtr = "CartaoCredito";
                        string sOutroAtr = "Outro";

                        // The salesman code only feeds the error messages below. When the treasury
                        // type's DOCVndCli is "2", it is taken from the header's ACL field via
                        // sysExtractString (argument 38 for sales, 9 for current accounts) with
                        // the ETX character removed. It falls back to cDatabase.sSalesMan if that
                        // result is empty.
                        sSalesMan = cDatabase.sSalesMan;

                        if (drTipoDocTes["DOCVndCli"].ToString() == "2")
                        {
                            if (DocVenda != null)
                                sSalesMan = cStrings.sysExtractString(dtCab["DCCACL"].ToString(), 38, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");
                            else
                                sSalesMan = cStrings.sysExtractString(dtCab["RCCACL"].ToString(), 9, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");


                            if (sSalesMan == "")
                                sSalesMan = cDatabase.sSalesMan;
                        }

                        System.DateTime dtDataMovimento = new DateTime();

                        string sMovimentoBancario = drLinhaPag[drLinhaPag.Table.TableName + "TIP"].ToString();

                        string sDescricaoMovimento = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(sMovimentoBancario, sDescricaoAtr);
                        // NumDias is kept as a string and converted when added to a date. For
                        // example, "3" gives a value date three days after the document date.
                        string sNumDias = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(sMovimentoBancario, sNumDiasAtr).ToString();

                        System.DateTime dtDataValor = new DateTime();
                        double dbCambio = 0;
                        double dbMoedaAlt = 0;
                        double dbMoedaBase = 0;

                        // The line's movement date, value date and exchange rates come from the
                        // same source object as the header.
                        if (mDocLiq != null)
                        {
                            sDocVendaGUID = mDocLiq.ID;
                            dtDataMovimento = mDocLiq.DataDoc;
                            dtDataValor = mDocLiq.DataDoc.AddDays(cConversions.sysStringToDouble(sNumDias));
                            dbCambio = mDocLiq.Cambio;
                            dbMoedaAlt = mDocLiq.CambioMAlt;
                            dbMoedaBase = mDocLiq.CambioMBase;
                        }
                        else
                        {
                            sDocVendaGUID = DocVenda.ID;
                            dtDataMovimento = DocVenda.DataDoc;
                            dtDataValor = DocVenda.DataDoc.AddDays(cConversions.sysStringToDouble(sNumDias));
                            dbCambio = DocVenda.Cambio;
                            dbMoedaAlt = DocVenda.CambioMAlt;
                            dbMoedaBase = DocVenda.CambioMBase;
                        }


                        string sContaLiquidez = string.Empty;
                        string sBanco_cheque = string.Empty;
                        bool boPreDatado = false;
                        double dbValor = 0;

                        // The line is added with an empty account, a zero value and no predating.
                        // It is then fetched using the item count as its index, and its real
                        // values are set on that object. Later changes to sContaLiquidez, dbValor
                        // and boPreDatado reach the document only through myLinDocTes.
                        PrimaveraApp.Tesouraria.Documentos.AdicionaLinha(myDocumentoTesouraria, sMovimentoBancario, sContaLiquidez, stMoeda, dbValor, stTipoEntidade, stEntidade, sBanco_cheque, sDescricaoMovimento, boPreDatado);

                        int intLinha_ID = myDocumentoTesouraria.Linhas.NumItens;
                        TesBE100.TesBELinhaDocTesouraria myLinDocTes = myDocumentoTesouraria.Linhas.GetEdita(intLinha_ID);
                        myLinDocTes.DataMovimento = dtDataMovimento;
                        myLinDocTes.DataValor = dtDataValor;

                        myLinDocTes.Cambio = dbCambio;
                        myLinDocTes.CambioMAlt = dbMoedaAlt;
                        myLinDocTes.CambioMBase = dbMoedaBase;

                        // The header's exchange rates are rewritten on every line. Every line
                        // takes them from the same source, so the header ends with those values.
                        myDocumentoTesouraria.Cambio = dbCambio;
                        myDocumentoTesouraria.CambioMAlt = dbMoedaAlt;
                        myDocumentoTesouraria.CambioMBase = dbMoedaBase;

                        // The account is chosen by payment type. Cash or cheque uses the
                        // salesman's USRContaNumer, with ContaCaixaSugestao as fallback. Card or
                        // other uses USRContaCheque, with ContaOrdemSugestao as fallback. A
                        // salesman account that does not exist in ContasBancarias throws, and so
                        // does an empty fallback. A type with none of the four flags leaves the
                        // line's account unset.
                        bool bNumerario = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(sMovimentoBancario, sNumerarioAtr);
                        bool bCheque = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(sMovimentoBancario, sChequeAtr);
                        bool bCartao = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(sMovimentoBancario, sCartaoCreditoAtr);
                        bool bOutro = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(sMovimentoBancario, sOutroAtr);

                        string sNatureza;

                        //Dinheiro --> Caixa
                        //Cheque --> Caixa
                        //Cartao Credito --> Banco
                        //Outro --> Banco
                        if (bNumerario == true | bCheque == true)
                        {
                            //Caixa
                            sContaLiquidez = drCurrentSalesman["USRContaNumer"].ToString();
                            if (sContaLiquidez == string.Empty)
                            {
                                //Caixa
                                string sContaCaixaDefault = PrimaveraApp.Tesouraria.Parametros.Edita().ContaCaixaSugestao;
                                if (sContaCaixaDefault == string.Empty)
                                {
                                    throw new Exception(string.Format("Conta caixa para o vendedor [{0}] não definida.", sSalesMan));
                                }
                                else
                                {
                                    myLinDocTes.Conta = sContaCaixaDefault;
                                }
                            }
                            else
                            {
                                if (!PrimaveraApp.Tesouraria.ContasBancarias.Existe(sContaLiquidez))
                                {
                                    throw new Exception(string.Format("Conta caixa [{0}] definida para o vendedor [{1}] não existe.", sContaLiquidez, sSalesMan));
                                }
                                else
                                {
                                    myLinDocTes.Conta = sContaLiquidez;
                                }
                            }
                        }
                        else if (bCartao == true | bOutro == true)
                        {
                            //Banco
                            sContaLiquidez = drCurrentSalesman["USRContaCheque"].ToString();

                            if (sContaLiquidez == string.Empty)
                            {
                                //Banco
                                string sContaOrdemDefault = PrimaveraApp.Tesouraria.Parametros.Edita().ContaOrdemSugestao;
                                if (sContaOrdemDefault == string.Empty)
                                {
                                    throw new Exception(string.Format("Conta Banco para o vendedor [{0}] não definida.", sSalesMan));
                                }
                                else
                                {
                                    myLinDocTes.Conta = sContaOrdemDefault;
                                }
                            }
                            else
                            {
                                if (!PrimaveraApp.Tesouraria.ContasBancarias.Existe(sContaLiquidez))
                                {
                                    throw new Exception(string.Format("Conta Banco [{0}] definida para o vendedor [{1}] não existe.", sContaLiquidez, sSalesMan));
                                }
                                else
                                {
                                    myLinDocTes.Conta = sContaLiquidez;
                                }
                            }
                        }

                        // The amount is the absolute value of column VLD for cash, VLC for cheque
                        // or VLO for anything else, so a negative stored amount still posts as
                        // positive.
                        if (bNumerario == true)
                        {
                            //Numerario
                            dbValor = Math.Abs(MSSDUtils.cConversions.sysStringToDouble(drLinhaPag[drLinhaPag.Table.TableName + "VLD"].ToString()));
                        }
                        else if (bCheque == true)
                        {
                            //Cheque
                            string sBalcao = drLinhaPag[drLinhaPag.Table.TableName + "BAN"].ToString();
                            myLinDocTes.BalcaoCheque = sBalcao;

                            string sNumero = drLinhaPag[drLinhaPag.Table.TableName + "NMC"].ToString();
                            myLinDocTes.Numero = sNumero;

                            // The cheque date in column DTC must be exactly "yyyyMMdd", or
                            // ParseExact throws and the whole document fails. It replaces the
                            // movement date, and the value date becomes the cheque date plus
                            // NumDias.
                            System.DateTime dtDataCheque = DateTime.ParseExact(drLinhaPag[drLinhaPag.Table.TableName + "DTC"].ToString(), "yyyyMMdd", CultureInfo.InvariantCulture);
                            myLinDocTes.DataMovimento = dtDataCheque;
                            myLinDocTes.DataValor = System.DateTime.ParseExact(drLinhaPag[drLinhaPag.Table.TableName + "DTC"].ToString(), "yyyyMMdd", CultureInfo.InvariantCulture).AddDays(MSSDUtils.cConversions.sysStringToDouble(sNumDias));

                            // A cheque counts as predated only when its date is strictly after the
                            // document date. A cheque dated on the document date is not predated.
                            if (myDocumentoTesouraria.Data < DateTime.ParseExact(drLinhaPag[drLinhaPag.Table.TableName + "DTC"].ToString(), "yyyyMMdd", CultureInfo.InvariantCulture))
                            {
                                boPreDatado = true;
                            }
                            else
                            {
                                boPreDatado = false;
                            }

                            myLinDocTes.PreDatado = boPreDatado;

                            //Valor cheque
                            dbValor = Math.Abs(MSSDUtils.cConversions.sysStringToDouble(drLinhaPag[drLinhaPag.Table.TableName + "VLC"].ToString()));
                        }
                        else
                        {
                            //Outro meio
                            dbValor = Math.Abs(MSSDUtils.cConversions.sysStringToDouble(drLinhaPag[drLinhaPag.Table.TableName + "VLO"].ToString()));
                        }

                        // The TipoMv attribute decides the side: "C" puts the amount in Credito,
                        // and any other value, including empty, puts it in Debito.
                        sNatureza = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(sMovimentoBancario, sTipoMvAtr);
                        myLinDocTes.Natureza = sNatureza;

                        if (sNatureza == "C")
                        {
                            myLinDocTes.Credito = dbValor;
                        }
                        else
                        {
                            myLinDocTes.Debito = dbValor;
                        }

                        myLinDocTes.MovimentoBancario = sMovimentoBancario;
                    }
                }

                /* We should check the document, to see if all the information is right. We do it, using .ValidaActualizacao */
                if (PrimaveraApp.Tesouraria.Documentos.ValidaActualizacao(myDocumentoTesouraria, ref sValidacao))
                {
                    // The document is written only if ValidaActualizacao accepts it, and the text
                    // it fills in is passed on to Actualiza. A rejection throws with that text, so
                    // the caller receives it in sMsg.
                    PrimaveraApp.Tesouraria.Documentos.Actualiza(myDocumentoTesouraria, sValidacao);
                }
                else
                {
                    throw new Exception(sValidacao);
                }
            }
            catch (Exception excep)
            {
                // Every failure above, including lookup, parse and validation errors, ends here.
                // Only the message is kept.
                sMsg = excep.Message;
            }

            // Success is reported as an empty sMsg, so a non-empty value left by an earlier lookup
            // also yields false.
            return sMsg == "";
        }

        /// <summary>
        /// Same pattern as the liquidation entry point: it forwards with null as the last argument.
        /// </summary>
        public static bool pDocTesourariaTrans(CctBE100.CctBEDocumentoTransf mDocLiq, DataRow dtCab, DataRow[] dtPag, DataRow drCurrentSalesman, out string sMsg)
        {
            return pDocTesourariaTrans(mDocLiq, dtCab, dtPag, drCurrentSalesman, out sMsg, null);
        }

        #endregion Tesouraria

    }
}
