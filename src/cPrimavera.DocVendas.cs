/*
 * Turns one incoming sales document into an ERP sales document and saves it. The input is a header
 * row, its line rows, and related lot, serial and payment rows. Everything after the first
 * configuration checks runs inside one ERP transaction, which is committed at the end or rolled
 * back in the catch, and the result is reported through sMsg with true returned only when it ends
 * empty. The header is built only for a new document; an existing one with the same date and
 * signature keeps its header and has its lines removed and rebuilt, or is cancelled at once when
 * the header asks for it. Lines are added one incoming line at a time, with special discount and
 * comment lines placed between them, and the incoming line values and VAT summary are written back
 * after the ERP recalculates totals. Customer credit restrictions lifted at the start are written
 * back before the commit, and settlement is handed to pDocTesouraria.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MSSDatabase;
using MSSDUtils;
using MSSDriver;
using SQLiteUtils;
using StdBE100;
using BasBE100;
using CrmBE100;
using VndBE100;
using StpBE100;

namespace SolsaVio
{
    public partial class cPrimavera
    {
        
        /// <summary>
        /// Integrates one incoming sales document. dtDCC is the header row, dtDCL its line rows,
        /// and dtDCT holds lot and serial rows matched to lines on five key columns. dtDCP holds
        /// the payment rows, and drCurrentSalesman is the user row whose ACL gives the default
        /// warehouse and whose USRUtilizador becomes the document user. srv_database and
        /// sMSSProductVersion only reach the user-field helpers. Returns true exactly when sMsg
        /// ends empty; failures become a message in the catch and are not thrown to the caller.
        /// </summary>
        public static Boolean pDocVendas(DataRow dtDCC, DataRow[] dtDCL, DataTable dtDCT, DataTable dtDCG, DataRow[] dtDCP, DataRow drCurrentSalesman, cSQLiteDatabase srv_database, string sMSSProductVersion, out string sMsg)
        {
            // Driver configuration row for this document type. Its DOCVndCli, DOCArmazem,
            // DOCCateg, DOCEstado and DOCImprime columns steer the salesman, warehouse choice,
            // stock reservation, final state and printing.
            DataRow drCabecalhoPRI;
            DataRow dlinha = null;
            sMsg = "";
            // True when the document already exists in the ERP and is being re-integrated; it
            // skips header building and triggers removal of all stored lines.
            Boolean lEdita = false;
            // Set right after IniciaTransaccao and cleared after each commit, so the catch rolls
            // back only a transaction that is still open.
            Boolean bEmTransaccao = false;
            string sCondFatura;
            string field = "";
            string sFtEntidade;
            BasBECliente objPriCliente = null;
            CrmBEEntidadeExterna objPriEntidadeExterna = null;
            // One entry per incoming line that carries a value discount, holding what is needed to
            // set the VAT of the matching discount line after CalculaValoresTotais.
            List<linhareferencia> listaLinhas = new List<linhareferencia>();
            // Becomes 1 when any non-G line has a full origin reference (type, series and non-zero
            // number); a 1 skips writing the incoming line values back after recalculation.
            int iOT = 0;
            // 1-based position of the ERP line that matches the current incoming line. It advances
            // for every added line, including special discount and comment lines, so it stays
            // aligned with PriDoc.Linhas.
            int iContaNL;
            // Four VAT slots packed in one array: [0..3] VAT code, [4..7] rate as text, [8..11]
            // running incidence and [12..15] running VAT value. The slot index follows the header
            // rates DCCTX1 to DCCTX4.
            string[] Taxas = new string[16];
            int i;
            string sDocCode;
            string sdocSerie;
            int iDocNum;
            string sCompany;
            string svendedor;
            VndBEDocumentoVenda PriDoc = new VndBEDocumentoVenda();
            // Per-slot sums of line VAT computed in the non-G branch, with iNDV1 to iNDV4 counting
            // the lines in each slot. They only grow when a line brings no VAT value in ACL field
            // 26.
            double dTDV1;
            int iNDV1;
            double dTDV2;
            int iNDV2;
            double dTDV3;
            int iNDV3;
            double dTDV4;
            int iNDV4;
            // Kept empty and passed as warehouse and location when a lot has to be created.
            string sArmazem;
            string sLocalizacao;
            DataRow[] drDocLinSN;
            BasBEArtigo objPriArtigo = null;
            BasBENumeroSerie objPriNumeroSerie = null;
            BasBENumerosSerie objPriNumerosSerie = null;
            BasBEResumoIvas objPriResumoIvas = null;
            BasBEResumoIva objPriResumoIva = null;

            // Steps before IniciaTransaccao throw with bEmTransaccao still false, so a failure
            // there is reported without a rollback.
            try
            {
                // A header row from the RCC table means a receipt type was configured as a sales
                // document; it is rejected before anything touches the ERP.
                if (dtDCC.Table.TableName == "RCC")
                    throw new Exception("Erro de conferência de categoria de documento. Existem recibos configurados com categoria diferente de Recibo");

                // Loads the driver configuration for this document code. The helper reports
                // problems through sMsg instead of throwing, so sMsg is checked after each call.
                drCabecalhoPRI = cDriver.pGetDocumentByMSSCode(dtDCC["DCCTPD"].ToString(), out sMsg);
                if (sMsg != "")
                    throw new Exception(sMsg);
                // Loads the per-user synchronisation settings; a message here aborts integration
                // with a prefixed error.
                cDriver.pLoadSalesmanSync(out sMsg);
                if (sMsg != "")
                    throw new Exception("Erro as configurações das sincronizações por utilizador: " + sMsg);

                // Sets the incidence and VAT sums (indices 8 to 15) to "0" so they can be parsed
                // and added to line by line. Codes and rates (0 to 7) stay null until a line
                // matches a header rate, which is how the summary loops tell used slots from
                // unused ones.
                for (i = 0; i < 16; i++)
                {
                    if (i > 7)
                        Taxas[i] = "0";
                }

                sDocCode = dtDCC["DCCTPD"].ToString();
                sdocSerie = dtDCC["DCCSER"].ToString();
                // int.Parse throws on a non-numeric DCCNDC; this happens before the transaction
                // starts, so there is nothing to roll back.
                iDocNum = int.Parse(dtDCC["DCCNDC"].ToString());
                // The current branch code is the key for every document, series and numerator call
                // below.
                sCompany = PrimaveraApp.Base.Filiais.CodigoFilial;

                // Salesman from field 38 of the header ACL, with sMSSETX characters removed. For a
                // new document with DOCVndCli "1" it is later replaced by the entity's own
                // salesman.
                svendedor = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 38, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");
                // With DOCVndCli "2", an empty ACL salesman falls back to cDatabase.sSalesMan.
                if (drCabecalhoPRI["DOCVndCli"].ToString() == "2")
                {
                    svendedor = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 38, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");
                    if (svendedor == "")
                        svendedor = cDatabase.sSalesMan;
                }

                // From here every ERP change, including customer credit edits and service-process
                // updates, belongs to one transaction that the catch undoes.
                PrimaveraApp.IniciaTransaccao();
                bEmTransaccao = true;

                string moduleV = "V";
                BasBESerie objSerie = null;
                StdBELista objConsulta = null;
                string sqlAux = "";
                string sTipoSAFT = "";

                // Re-integration rule: an existing document is accepted only if its date/time and
                // signature equal the incoming ones; otherwise it throws and the transaction is
                // rolled back.
                if (PrimaveraApp.Vendas.Documentos.Existe(sCompany, sDocCode, sdocSerie, iDocNum))
                {
                    PriDoc = PrimaveraApp.Vendas.Documentos.Edita(sCompany, sDocCode, sdocSerie, iDocNum);
                    lEdita = true;

                    // An active ERP document flagged for cancellation in the incoming header is
                    // cancelled with reason DCCMTA and committed at once, returning true without
                    // touching its lines. An already cancelled one falls through to re-integration
                    // and is cancelled again near the end.
                    if ((PriDoc.Anulado == false) && (dtDCC["DCCANU"].ToString() == "S"))
                    {
                        PrimaveraApp.Vendas.Documentos.AnulaDocumento(sCompany, sDocCode, sdocSerie, iDocNum, dtDCC["DCCMTA"].ToString());
                        PrimaveraApp.TerminaTransaccao();
                        bEmTransaccao = false;
                        // sMsg is still empty here, because any earlier helper message would have
                        // thrown.
                        return true;
                    }
                    else if ((DateTime.Compare(PriDoc.DataDoc, cConversions.sysMSSDateTimeToDateTime(dtDCC["DCCDTA"].ToString() + dtDCC["DCCHOR"].ToString())) != 0) || (dtDCC["DCCSIG"].ToString() != PriDoc.Assinatura))
                    {
                        // The date is rebuilt from DCCDTA plus DCCHOR before the comparison. A
                        // different date or signature means a different document under the same
                        // number.
                        throw new Exception("O documento já existe com uma data e/ou uma hash diferente, por isso não é possível re-integrar!");
                    }
                }

                // Sales-module ("V") series record. Its Interna flag later allows dimension
                // articles and decides whether automatic recalculation is allowed.
                objSerie = PrimaveraApp.Base.Series.Edita(moduleV, sDocCode, sdocSerie);

                string sFtCliente = dtDCC["DCCCLI"].ToString();
                string sFtNome = dtDCC["DCCNOM"].ToString();
                string sFtMorada = dtDCC["DCCMOR"].ToString();
                string sFtLocal = dtDCC["DCCLOC"].ToString();
                string sFtCPostal = dtDCC["DCCCPT"].ToString();
                string sFtCntb = dtDCC["DCCNCT"].ToString();
                string sModoDesbloqueio = "D";
                sFtEntidade = "";
                // iCreditMode records which restriction was lifted: 1 credit suspension, 2 value
                // limit, 3 age-of-balance limit. The values saved below let the original settings
                // be written back before the commit.
                int iCreditMode = 0;
                double dCreditValue = 0;
                int iCreditIdade = 0;
                double dCreditSaldo = 0;

                // ACL field 47 "P" marks a prospect. A leading "P." is stripped before lookup.
                if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 47, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "") == "P")
                {
                    // Example: "P.A100" becomes "A100". The prefix test ignores case, and codes
                    // shorter than two characters are kept as they are.
                    if (sFtCliente.Length >= 2 && sFtCliente.Substring(0, 2).ToUpper() == "P.")
                        sFtCliente = sFtCliente.Substring(2, sFtCliente.Length - 2);

                    objPriEntidadeExterna = PrimaveraApp.CRM.EntidadesExternas.Edita(sFtCliente);
                    sFtEntidade = "X";
                }
                else
                {
                    // Only this branch sets objPriCliente, so the credit handling below applies to
                    // customers and never to prospects.
                    objPriCliente = PrimaveraApp.Base.Clientes.Edita(sFtCliente);
                    sFtEntidade = "C";
                }

                if (objPriCliente != null)
                {
                    // Unlock mode comes from CFGPriIntDocCliBlock and defaults to "D". "D" lifts
                    // restrictions only when field 30 of the header ACL is non-empty, "S" lifts
                    // them unconditionally, and any other value leaves them in place.
                    sModoDesbloqueio = cDatabase.pGetParValue("CFGPriIntDocCliBlock");
                    if (sModoDesbloqueio == "")
                        sModoDesbloqueio = "D";

                    if ((sModoDesbloqueio == "D") && (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 30, cStrings.sMSSSEPACL) != ""))
                    {
                        // The three restrictions are tested in order, and only the first that
                        // applies is handled: suspension, then value limit, then age-of-balance
                        // limit.
                        if (objPriCliente.TipoCredito == "2")
                        {
                            // Clears the suspension for this document; it is set back to "2" just
                            // before the commit.
                            objPriCliente.TipoCredito = "1";
                            iCreditMode = 1; //Remove a suspensão de Crédito
                            PrimaveraApp.Base.Clientes.Actualiza(objPriCliente);
                        }
                        else if (objPriCliente.LimiteCredValor == true)
                        {
                            //Valida o limite de Crédito                        
                            sqlAux = "SELECT (TotalDeb + encomendaspendentes) as total FROM clientes WITH (NOLOCK) WHERE cliente='" + sFtCliente.Replace("'", "''") + "'";
                            // Current debt plus pending orders of the customer, read without
                            // locks.
                            StdBELista objList = PrimaveraApp.Consulta(sqlAux);
                            // Lifted only when a positive limit would be exceeded once this
                            // document's DCCTDC is added. Example: debt and orders 900, document
                            // 200 and limit 1000 give 1100 > 1000, so the limit is switched off
                            // and 1000 is kept in dCreditValue for the restore.
                            if ((double)objList.Valor("total") + cConversions.sysStringToDouble(dtDCC["DCCTDC"].ToString()) > objPriCliente.Limitecredito && objPriCliente.Limitecredito > 0)
                            {
                                dCreditValue = objPriCliente.Limitecredito;
                                iCreditMode = 2; //Remove a suspensão de Crédito
                                objPriCliente.LimiteCredValor = false;
                                PrimaveraApp.Base.Clientes.Actualiza(objPriCliente);
                                CamposUtilDocDesbloqueados(PriDoc, out sMsg);
                            }
                        }
                        else if (objPriCliente.LimiteCredIdade == true)
                        {
                            //Valida o limite de Crédito
                            string MoedaBase = PrimaveraApp.Contexto.MoedaBase;
                            // An empty base currency is treated as EUR.
                            if (MoedaBase == "")
                                MoedaBase = "EUR";
                            double DCambio = 1;
                            string sqlMoeda = "select venda from moedas WITH (nolock) where Moeda=" + cStrings.sysQuotedStr(MoedaBase);
                            StdBELista objListMoeda = PrimaveraApp.Consulta(sqlMoeda);
                            // The base currency's sale rate converts pending amounts; an empty
                            // value keeps the rate at 1.
                            if (objListMoeda.Valor("venda").ToString() != "")
                                DCambio = objListMoeda.Valor("venda");
                            else
                                DCambio = 1;
                            // Sums the customer's non-zero pending amounts whose due date is more
                            // than LimiteIdadeSaldo days past, each multiplied by DCambio and
                            // divided by its own exchange rate, and takes the earliest due date.
                            // Example: LimiteIdadeSaldo 30 counts only items due more than 30 days
                            // ago.
                            string sqlPendentes = "SELECT MIN(DATAVENC) as DataVenc, SUM(valorpendente * " + DCambio + " / cambio) as valorPend " +
                                " FROM PENDENTES WITH (NOLOCK) WHERE ENTIDADE='" + sFtCliente.Replace("'", "''") + "' AND TIPOENTIDADE='C' AND VALORPENDENTE <> 0 and DATEDIFF(DAY, Pendentes.DataVenc, GETDATE()) > " + objPriCliente.LimiteIdadeSaldo;
                            StdBELista objListPendentes = PrimaveraApp.Consulta(sqlPendentes);
                            // Both columns come back empty when no pending item qualifies, so
                            // nothing is lifted.
                            if (objListPendentes.Valor("DataVenc").ToString() != "" && objListPendentes.Valor("valorPend").ToString() != "")
                            {
                                double valorPendente = objListPendentes.Valor("valorPend");
                                // Example: 1500 overdue against a LimiteValorSaldo of 1000 lifts
                                // the age limit, keeping 30 days and 1000 in iCreditIdade and
                                // dCreditSaldo for the restore.
                                if (valorPendente > objPriCliente.LimiteValorSaldo)
                                {
                                    iCreditIdade = objPriCliente.LimiteIdadeSaldo;
                                    dCreditSaldo = objPriCliente.LimiteValorSaldo;
                                    iCreditMode = 3; //Remove a suspensão de Crédito
                                    objPriCliente.LimiteCredIdade = false;
                                    PrimaveraApp.Base.Clientes.Actualiza(objPriCliente);
                                    CamposUtilDocDesbloqueados(PriDoc, out sMsg);
                                }
                            }
                        }
                    }

                    // Same three checks as the "D" branch, without requiring ACL field 30.
                    if (sModoDesbloqueio == "S")
                    {

                        if (objPriCliente.TipoCredito == "2")
                        {
                            objPriCliente.TipoCredito = "1";
                            iCreditMode = 1; //Remove a suspensão de Crédito
                            PrimaveraApp.Base.Clientes.Actualiza(objPriCliente);
                        }
                        else if (objPriCliente.LimiteCredValor == true)
                        {
                            //Valida o limite de Crédito                        
                            string sqlAuxa = "SELECT (TotalDeb + encomendaspendentes) as total FROM clientes WITH (NOLOCK) WHERE cliente='" + sFtCliente.Replace("'", "''") + "'";
                            StdBELista objLista = PrimaveraApp.Consulta(sqlAuxa);
                            if ((double)objLista.Valor("total") + cConversions.sysStringToDouble(dtDCC["DCCTDC"].ToString()) > objPriCliente.Limitecredito && objPriCliente.Limitecredito > 0)
                            {
                                dCreditValue = objPriCliente.Limitecredito;
                                iCreditMode = 2; //Remove a suspensão de Crédito
                                objPriCliente.LimiteCredValor = false;
                                PrimaveraApp.Base.Clientes.Actualiza(objPriCliente);
                                CamposUtilDocDesbloqueados(PriDoc, out sMsg);
                            }
                        }
                        else if (objPriCliente.LimiteCredIdade == true)
                        {
                            //Valida o limite de Crédito
                            string MoedaBase = PrimaveraApp.Contexto.MoedaBase;
                            if (MoedaBase == "")
                                MoedaBase = "EUR";
                            double DCambio = 1;
                            string sqlMoeda = "select venda from moedas WITH (nolock) where Moeda=" + cStrings.sysQuotedStr(MoedaBase);
                            StdBELista objListMoeda = PrimaveraApp.Consulta(sqlMoeda);
                            if (objListMoeda.Valor("venda").ToString() != "")
                                DCambio = objListMoeda.Valor("venda");
                            else
                                DCambio = 1;
                            string sqlPendentes = "SELECT MIN(DATAVENC) as DataVenc, SUM(valorpendente * " + DCambio + " / cambio) as valorPend " +
                                " FROM PENDENTES WITH (NOLOCK) WHERE ENTIDADE='" + sFtCliente.Replace("'", "''") + "' AND TIPOENTIDADE='C' AND VALORPENDENTE <> 0 and DATEDIFF(DAY, Pendentes.DataVenc, GETDATE()) > " + objPriCliente.LimiteIdadeSaldo;
                            StdBELista objListPendentes = PrimaveraApp.Consulta(sqlPendentes);
                            if (objListPendentes.Valor("DataVenc").ToString() != "" && objListPendentes.Valor("valorPend").ToString() != "")
                            {
                                double valorPendente = objListPendentes.Valor("valorPend");
                                if (valorPendente > objPriCliente.LimiteValorSaldo)
                                {
                                    iCreditIdade = objPriCliente.LimiteIdadeSaldo;
                                    dCreditSaldo = objPriCliente.LimiteValorSaldo;
                                    iCreditMode = 3; //Remove a suspensão de Crédito
                                    objPriCliente.LimiteCredIdade = false;
                                    PrimaveraApp.Base.Clientes.Actualiza(objPriCliente);
                                    CamposUtilDocDesbloqueados(PriDoc, out sMsg);
                                }
                            }
                        }
                    }

                }

                // Re-reads the customer after a restriction was lifted, so the later reads and the
                // restore work on the updated record.
                if (iCreditMode > 0)
                    objPriCliente = PrimaveraApp.Base.Clientes.Edita(sFtCliente);

                sCondFatura = "";

                // An empty DCCCVD takes the customer's payment condition, or CFGCondVendDefault
                // for a prospect, and the document is rejected when neither entity was found. A
                // non-empty DCCCVD is used as given.
                if (dtDCC["DCCCVD"].ToString() == "")
                {
                    if ((objPriCliente == null) && (objPriEntidadeExterna == null))
                        throw new Exception("Cliente/Prospect inexistente no Primavera");

                    if (objPriCliente != null)
                        sCondFatura = objPriCliente.CondPag;
                    else
                        sCondFatura = cDatabase.pGetParValue("CFGCondVendDefault");
                }
                else
                {
                    sCondFatura = dtDCC["DCCCVD"].ToString();
                }

                if (lEdita == false)
                {
                    // Header fields are set only for a new document; a re-integrated one keeps the
                    // header stored in the ERP.
                    PriDoc.Filial = sCompany;
                    PriDoc.Tipodoc = sDocCode;
                    PriDoc.Serie = sdocSerie;
                    PriDoc.TipoEntidade = sFtEntidade;
                    PriDoc.Entidade = sFtCliente;

                    // Every type except G is marked for manual calculation, so the values written
                    // below are kept rather than recomputed.
                    if (dtDCC["DCCTIP"].ToString() != "G")
                        PriDoc.CalculoManual = true;

                    // Fills defaults from the entity; the assignments that follow run afterwards,
                    // so the incoming values replace whatever it filled in those fields.
                    PrimaveraApp.Vendas.Documentos.PreencheDadosRelacionados(PriDoc);

                    // Type G takes the customer's own condition from objPriCliente, which must be
                    // set for that type; other types use sCondFatura.
                    if (dtDCC["DCCTIP"].ToString() == "G")
                        PriDoc.CondPag = objPriCliente.CondPag;
                    else
                        PriDoc.CondPag = sCondFatura;

                    // The commercial name is used when it differs from the fiscal one. Otherwise
                    // (and for a prospect) the name sent by the app is used.
                    if ((objPriCliente != null) && (objPriCliente.Nome != objPriCliente.NomeFiscal) && (objPriCliente.Nome != ""))
                        PriDoc.Nome = objPriCliente.Nome;
                    else
                        PriDoc.Nome = sFtNome;

                    PriDoc.Morada = sFtMorada;
                    PriDoc.Localidade = sFtLocal;
                    PriDoc.CodigoPostal = sFtCPostal;
                    PriDoc.NumContribuinte = sFtCntb;
                    // Billing fields repeat the incoming name, address and tax number as given.
                    PriDoc.NomeFac = sFtNome;
                    PriDoc.NumContribuinteFac = sFtCntb;
                    PriDoc.MoradaFac = sFtMorada;
                    PriDoc.LocalidadeFac = sFtLocal;
                    PriDoc.CodigoPostalFac = sFtCPostal;

                    // A delivery address is used only when DCCEMO is filled and differs from the
                    // main address DCCMOR.
                    if ((dtDCC["DCCEMO"].ToString() != "") && (dtDCC["DCCEMO"].ToString() != dtDCC["DCCMOR"].ToString()))
                    {
                        string sFtEMoradaAlternativa = dtDCC["DCCLCE"].ToString();
                        string sFtEMorada = dtDCC["DCCEMO"].ToString();
                        string sFtELocalidade = dtDCC["DCCELO"].ToString();
                        string sFtECPostal = dtDCC["DCCECP"].ToString();

                        PriDoc.UtilizaMoradaAlternativaEntreg = true;
                        PriDoc.EntidadeDescarga = PriDoc.Entidade;
                        PriDoc.MoradaAlternativaEntrega = sFtEMoradaAlternativa;
                        PriDoc.MoradaEntrega = sFtEMorada;
                        PriDoc.LocalidadeEntrega = sFtELocalidade;
                        PriDoc.CodPostalEntrega = sFtECPostal;
                        // The postal-code locality is filled with the delivery locality text, as
                        // the load and unload blocks below also do.
                        PriDoc.CodPostalLocalidadeEntrega = sFtELocalidade;
                    }

                    if (dtDCC["DCCTIP"].ToString() == "G")
                    {
                        // Type G gets a load place built as "address, postcode locality" cut to 50
                        // characters, plus load date/time from ACL fields 21 and 22 and the
                        // vehicle plate DCCVIA.
                        string sLocalCarga = cStrings.sysLeft(dtDCC["DCCMOR"].ToString() + ", " + dtDCC["DCCCPT"].ToString() + " " + dtDCC["DCCLOC"].ToString(), 50);
                        string sVeiculo = dtDCC["DCCVIA"].ToString();

                        PriDoc.LocalCarga = sLocalCarga;
                        PriDoc.DataHoraCarga = cConversions.sysMSSDateTimeToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL) + cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL));
                        PriDoc.Matricula = sVeiculo;
                    }

                    PriDoc.NumDoc = iDocNum;


                    // DCCDTA and DCCHOR are joined into one date/time string; HoraDefinida keeps
                    // the time part.
                    DateTime date = cConversions.sysMSSDateTimeToDateTime(dtDCC["DCCDTA"].ToString() + dtDCC["DCCHOR"].ToString());
                    PriDoc.DataDoc = date;
                    PriDoc.HoraDefinida = true;

                    DateTime venc;
                    // Type P uses DCCDTE as due date; every other type uses DCCDTV.
                    if (dtDCC["DCCTIP"].ToString().Equals("P"))
                    {
                        venc = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTE"].ToString());
                    }
                    else
                    {
                        venc = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTV"].ToString());
                    }
                    PriDoc.DataVenc = venc;

                    // Entity discount DCCDCG and financial discount DCCDPP are parsed from text.
                    PriDoc.DescEntidade = cConversions.sysStringToDouble(dtDCC["DCCDCG"].ToString());

                    PriDoc.DescFinanceiro = cConversions.sysStringToDouble(dtDCC["DCCDPP"].ToString());

                    string sObs = dtDCC["DCCOBS"].ToString();
                    PriDoc.Observacoes = sObs;

                    // The order reference DCCRQC fills both Referencia and Requisicao.
                    string sOrdem = dtDCC["DCCRQC"].ToString();
                    PriDoc.Referencia = sOrdem;
                    PriDoc.Requisicao = sOrdem;

                    // DOCVndCli "1" takes the salesman stored on the prospect or customer,
                    // replacing the ACL value.
                    if (drCabecalhoPRI["DOCVndCli"].ToString() == "1")
                    {
                        if (objPriEntidadeExterna != null)
                            svendedor = objPriEntidadeExterna.Vendedor;
                        else
                            svendedor = objPriCliente.Vendedor;
                    }

                    PriDoc.Responsavel = svendedor;

                    // Reads the SAF-T type of this document type. It picks the load address for NC
                    // documents and whether service-process lines are marked invoiced. It stays
                    // empty for a re-integrated document, because this block only runs for new
                    // ones.
                    sqlAux = "SELECT SAFTTipoDocumento AS TP FROM DocumentosVenda WITH (NOLOCK) ";
                    sqlAux += "WHERE Documento = '" + PriDoc.Tipodoc.Replace("'", "''") + "' AND ISNULL(SAFTTipoDocumento, '') <> ''";
                    objConsulta = PrimaveraApp.Consulta(sqlAux);
                    if (!objConsulta.Vazia())
                    {
                        objConsulta.Inicio();
                        sTipoSAFT = objConsulta.Valor("TP");
                    }

                    // objCD collects load and unload data; lCargaDescarga decides whether it
                    // replaces the document's own CargaDescarga or is discarded.
                    BasBECargaDescarga objCD = new BasBECargaDescarga();
                    Boolean lCargaDescarga = false;

                    // By operator precedence this reads: type G, or a non-G document with empty
                    // ACL field 23, DCCSGC and DCCNGC. The load place comes from ACL fields 16 to
                    // 19 when given, otherwise from the customer address for SAF-T NC, otherwise
                    // from the company address in the back-office configuration.
                    if ((dtDCC["DCCTIP"].ToString() == "G") || (dtDCC["DCCTIP"].ToString() != "G") && (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 23, cStrings.sMSSSEPACL) == "") && (dtDCC["DCCSGC"].ToString() == "") && (dtDCC["DCCNGC"].ToString() == ""))
                    {
                        objCD.DataHoraCarga = cConversions.sysMSSDateTimeToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL) + cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL));
                        if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 16, cStrings.sMSSSEPACL) != "")
                        {
                            objCD.MoradaCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 16, cStrings.sMSSSEPACL);
                            objCD.CodPostalCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 18, cStrings.sMSSSEPACL);
                            objCD.LocalidadeCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 17, cStrings.sMSSSEPACL);
                            objCD.PaisCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 19, cStrings.sMSSSEPACL);
                            objCD.CodPostalLocalidadeCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 17, cStrings.sMSSSEPACL);
                        }
                        else if (sTipoSAFT == "NC")
                        {
                            objCD.MoradaCarga = dtDCC["DCCMOR"].ToString();
                            objCD.LocalidadeCarga = dtDCC["DCCLOC"].ToString();
                            objCD.CodPostalCarga = dtDCC["DCCCPT"].ToString();
                            objCD.PaisCarga = dtDCC["DCCPAI"].ToString();
                            objCD.CodPostalLocalidadeCarga = dtDCC["DCCLOC"].ToString();
                        }
                        else
                        {
                            objCD.MoradaCarga = cDriver.pGetBOConfigValue("Company", "Address");
                            objCD.CodPostalCarga = cDriver.pGetBOConfigValue("Company", "PostalCode");
                            objCD.LocalidadeCarga = cDriver.pGetBOConfigValue("Company", "City");
                            objCD.PaisCarga = cDriver.pGetBOConfigValue("Company", "Country");
                            objCD.CodPostalLocalidadeCarga = cDriver.pGetBOConfigValue("Company", "City");
                        }

                        lCargaDescarga = true;
                    }
                    else if ((cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 27, cStrings.sMSSSEPACL) == "S") && (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 26, cStrings.sMSSSEPACL) == "S"))
                    {
                        // ACL fields 27 and 26 both "S": loading happens at the delivery address
                        // when one differs from the main address. Otherwise it happens at the main
                        // address, with the load date from ACL fields 21 plus 22, or field 21
                        // alone.
                        if ((dtDCC["DCCEMO"].ToString() != "") && (dtDCC["DCCEMO"].ToString() != dtDCC["DCCMOR"].ToString()))
                        {
                            objCD.DataHoraCarga = cConversions.sysMSSDateTimeToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL) + cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL));
                            objCD.MoradaCarga = dtDCC["DCCEMO"].ToString();
                            objCD.LocalidadeCarga = dtDCC["DCCELO"].ToString();
                            objCD.CodPostalCarga = dtDCC["DCCECP"].ToString();
                            objCD.PaisCarga = dtDCC["DCCEPA"].ToString();
                            objCD.CodPostalLocalidadeCarga = dtDCC["DCCELO"].ToString();
                        }
                        else
                        {
                            // No load date is set when ACL field 21 is empty.
                            if ((cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL) != "") && (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL) != ""))
                                objCD.DataHoraCarga = cConversions.sysMSSDateTimeToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL) + cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL));
                            else if ((cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL) != "") && (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL) == ""))
                                objCD.DataHoraCarga = cConversions.sysMSSDateTimeToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL));
 
                            objCD.MoradaCarga = dtDCC["DCCMOR"].ToString();
                            objCD.LocalidadeCarga = dtDCC["DCCLOC"].ToString();
                            objCD.CodPostalCarga = dtDCC["DCCCPT"].ToString();
                            objCD.PaisCarga = dtDCC["DCCPAI"].ToString();
                            objCD.CodPostalLocalidadeCarga = dtDCC["DCCLOC"].ToString();
                        }

                        lCargaDescarga = true;
                    }
                    else if ((cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 16, cStrings.sMSSSEPACL) != "") && (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 27, cStrings.sMSSSEPACL) == "N"))
                    {
                        // Explicit load address in ACL fields 16 to 19 with field 27 "N"; the date
                        // is handled as in the previous branch.
                        if ((cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL) != "") && (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL) != ""))
                            objCD.DataHoraCarga = cConversions.sysMSSDateTimeToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL) + cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL));
                        else if ((cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL) != "") && (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL) == ""))
                            objCD.DataHoraCarga = cConversions.sysMSSDateTimeToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL));
                        
                        objCD.MoradaCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 16, cStrings.sMSSSEPACL);
                        objCD.LocalidadeCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 17, cStrings.sMSSSEPACL);
                        objCD.CodPostalCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 18, cStrings.sMSSSEPACL);
                        objCD.PaisCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 19, cStrings.sMSSSEPACL);
                        objCD.CodPostalLocalidadeCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 17, cStrings.sMSSSEPACL);
                        lCargaDescarga = true;
                    }

                    // Unload data. ACL field 27 "S" with an address in field 16 unloads there, at
                    // the current time when no unload date is set. A distinct delivery address
                    // unloads at DCCEMO, at the current time when DCCDTD is empty. Otherwise
                    // unloading uses the main address at the load time. These values are discarded
                    // when lCargaDescarga is false.
                    if ((cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 27, cStrings.sMSSSEPACL) == "S") && (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 16, cStrings.sMSSSEPACL) != ""))
                    {
                        if (cConversions.sysDateToMSSDate(objCD.DataHoraDescarga) == "")            
                            objCD.DataHoraDescarga = DateTime.Now;

                        objCD.MoradaEntrega = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 16, cStrings.sMSSSEPACL);
                        objCD.LocalidadeEntrega = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 17, cStrings.sMSSSEPACL);
                        objCD.CodPostalEntrega = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 18, cStrings.sMSSSEPACL);
                        objCD.PaisEntrega = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 19, cStrings.sMSSSEPACL);
                        objCD.CodPostalLocalidadeEntrega = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 17, cStrings.sMSSSEPACL);
                    }
                    else if ((dtDCC["DCCEMO"].ToString() != "") && (dtDCC["DCCEMO"].ToString() != dtDCC["DCCMOR"].ToString()))
                    {
                        if (dtDCC["DCCDTD"].ToString() == "")
                            objCD.DataHoraDescarga = DateTime.Now;

                        objCD.MoradaEntrega = dtDCC["DCCEMO"].ToString();
                        objCD.LocalidadeEntrega = dtDCC["DCCELO"].ToString();
                        objCD.CodPostalEntrega = dtDCC["DCCECP"].ToString();
                        objCD.PaisEntrega = dtDCC["DCCEPA"].ToString();
                        objCD.CodPostalLocalidadeEntrega = dtDCC["DCCELO"].ToString();

                    }
                    else
                    {
                        // Unload time equal to load time; when lCargaDescarga is false this object
                        // is replaced below, and the equal-time case gets the one-minute shift
                        // there.
                        objCD.DataHoraDescarga = objCD.DataHoraCarga;
                        objCD.MoradaEntrega = dtDCC["DCCMOR"].ToString();
                        objCD.CodPostalEntrega = dtDCC["DCCCPT"].ToString();
                        objCD.LocalidadeEntrega = dtDCC["DCCLOC"].ToString();
                        objCD.PaisEntrega = dtDCC["DCCPAI"].ToString();
                        objCD.CodPostalLocalidadeEntrega = dtDCC["DCCLOC"].ToString();
                    }

                    if (lCargaDescarga)
                    {
                        // The vehicle plate is set, and ACL field 13, when present, becomes
                        // ATDocCodeID.
                        objCD.Matricula = dtDCC["DCCVIA"].ToString();

                        if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 13, cStrings.sMSSSEPACL) != "")
                            objCD.ATDocCodeID = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 13, cStrings.sMSSSEPACL);

                        if (objCD != null)
                        {
                            // Load fields still empty fall back to the document header's address,
                            // locality, postcode and country.
                            if (objCD.MoradaCarga == null || objCD.MoradaCarga == "")
                                objCD.MoradaCarga = PriDoc.Morada;

                            if (objCD.LocalidadeCarga == null || objCD.LocalidadeCarga == "")
                                objCD.LocalidadeCarga = PriDoc.Localidade;

                            if (objCD.CodPostalCarga == null || objCD.CodPostalCarga == "")
                                objCD.CodPostalCarga = PriDoc.CodigoPostal;

                            if (objCD.PaisCarga == null || objCD.PaisCarga == "")
                                objCD.PaisCarga = PriDoc.Pais;

                            PriDoc.CargaDescarga = objCD;
                        }
                    }
                    else
                    {
                        // No load case matched: the document keeps its ERP-filled load data. An
                        // unload time equal to the load time is moved one minute later, e.g. load
                        // 10:00 and unload 10:00 become 10:00 and 10:01.
                        objCD = PriDoc.CargaDescarga;

                        if (objCD.DataHoraCarga == objCD.DataHoraDescarga)
                            objCD.DataHoraDescarga = objCD.DataHoraDescarga.AddMinutes(1);

                        PriDoc.CargaDescarga = objCD;
                    }

                    // ACL field 28 "S" turns on VAT cash-accounting treatment.
                    if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 28, cStrings.sMSSSEPACL) == "S")
                        PriDoc.TrataIvaCaixa = true;
                    
                    // Copies the incoming signature and its version. The certificate code defaults
                    // to "0240" unless ACL field 2 supplies one, and is written to both
                    // Certificado and DE_IL.
                    if ((dtDCC["DCCSIG"].ToString() != "") && (lEdita == false))
                    {
                        string sAssDigital = dtDCC["DCCSIG"].ToString();
                        PriDoc.Assinatura = sAssDigital;
                        string sAssDigitalVersion = dtDCC["DCCSIV"].ToString();
                        PriDoc.VersaoAssinatura = sAssDigitalVersion;
                        string sCertificado = "0240";
                        if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 2, cStrings.sMSSSEPACL) != "")
                            sCertificado = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 2, cStrings.sMSSSEPACL);

                        PriDoc.Certificado = sCertificado;
                        PriDoc.DE_IL = sCertificado;
                        // RefDocOrig starts as the document's own number; the first line of a
                        // credit note with an origin document overwrites it.
                        var sFtOrigDoc = dtDCC["DCCNDC"].ToString();
                        PriDoc.RefDocOrig = sFtOrigDoc;
                    }

                    // Whenever the series' next number differs from iDocNum, the numerator is set
                    // to iDocNum − 1 at the document date. Example: number 57 while the series
                    // would give 60 sets it to 56; it also moves forward when the incoming number
                    // is ahead.
                    if (PrimaveraApp.Base.Series.ProximoNumero("V", sDocCode, sdocSerie, false) != iDocNum)
                        PrimaveraApp.Base.Series.ActualizaNumerador("V", sDocCode, sdocSerie, (iDocNum - 1), date);

                }

                sArmazem = "";
                sLocalizacao = "";
                dTDV1 = 0;
                iNDV1 = 0;
                dTDV2 = 0;
                iNDV2 = 0;
                dTDV3 = 0;
                iNDV3 = 0;
                dTDV4 = 0;
                iNDV4 = 0;
                // Filter template for dtDCT.Select. Values are placed between single quotes, so
                // each key is compared as text.
                string sqlFILTER = "DCTEXR = '{0}' AND DCTTPD = '{1}' AND DCTSER = '{2}' AND DCTNDC = '{3}' AND DCTLIN = '{4}'";

                iContaNL = 0;
                drDocLinSN = null;
                objPriArtigo = null;
                objPriNumeroSerie = null;
                objPriNumerosSerie = null;

                // A re-integrated document loses all its lines here and gets them rebuilt from
                // dtDCL, which keeps iContaNL, counted from 0, aligned with line positions.
                if (lEdita == true)
                    PriDoc.Linhas.RemoveTodos();

                foreach (DataRow Linha in dtDCL)
                {
                    // Per-line state is reset so lot, serial and tracking-row data do not carry
                    // over from the previous incoming line.
                    dlinha = null;
                    objPriNumerosSerie = null;
                    string sNSerie = "";
                    string sClLote = "";

                    string sArtigo = Linha["DCLART"].ToString().Trim();
                    // An unknown article code aborts the whole document.
                    objPriArtigo = PrimaveraApp.Base.Artigos.Edita(sArtigo);
                    if (objPriArtigo == null)
                        throw new Exception("Código do artigo " + sArtigo + " não encontrado no Primavera");

                    if (dtDCT != null)
                    {
                        // Rows of dtDCT for this exact incoming line, which carry its lot and
                        // serial numbers.
                        drDocLinSN = dtDCT.Select(string.Format(sqlFILTER, Linha["DCLEXR"].ToString(), Linha["DCLTPD"].ToString(), Linha["DCLSER"].ToString(), Linha["DCLNDC"].ToString(), Linha["DCLLIN"].ToString()));
                        if (drDocLinSN != null && drDocLinSN.Count() > 0)
                        {
                            dlinha = drDocLinSN[0];
                            // For items with serial numbers, every non-empty serial among the
                            // matching rows is added, and in lot mode the first row's DCTLOT is the
                            // lot. Otherwise exactly one row is allowed: it gives a lot, or a
                            // serial when lots are configured as serial numbers. More than one row
                            // throws.
                            if (dlinha["DCTNSR"].ToString() != "" && objPriArtigo.TrataNumerosSerie == true)
                            {
                                objPriNumerosSerie = new BasBENumerosSerie();
                                foreach (DataRow dr in drDocLinSN)
                                {
                                    sNSerie = dr["DCTNSR"].ToString();
                                    if (sNSerie != "")
                                    {
                                        objPriNumeroSerie = new BasBENumeroSerie();
                                        objPriNumeroSerie.NumeroSerie = sNSerie;
                                        objPriNumeroSerie.Modulo = moduleV;
                                        objPriNumerosSerie.Insere(objPriNumeroSerie);
                                    }


                                }
                                sNSerie = "";
                                if (cDatabase.pGetParValue("CFGLoteAsSerialNumber ") == "0")
                                    sClLote = dlinha["DCTLOT"].ToString();
                            }

                            else if (drDocLinSN.Length == 1)
                            {
                                if (cDatabase.pGetParValue("CFGLoteAsSerialNumber ") == "0")
                                { sClLote = dlinha["DCTLOT"].ToString(); } //pesquisar o campo de Lote
                                else
                                {
                                    // In lot-as-serial mode, DCTOBS becomes the lot when filled,
                                    // while DCTLOT becomes the serial number.
                                    if (dlinha["DCTOBS"].ToString() != "" && dlinha["DCTOBS"].ToString() != null)
                                    {
                                        sClLote = dlinha["DCTOBS"].ToString();
                                    }
                                    sNSerie = dlinha["DCTLOT"].ToString();
                                }
                            }
                            else if (drDocLinSN.Length > 1)
                                throw new Exception("Erro de configurações do MSS, deve ter configurado nas opções avançadas de documentos o parametro 'Um lote por linha' = Sim");
                        }

                    }

                    // Kit articles (TipoComponente 1) are rejected; articles with dimension
                    // handling are rejected unless the series is internal.
                    if (PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, "TipoComponente") == 1)
                        throw new Exception("O artigo " + sArtigo + " do tipo conjunto de artigos, não são é aceite no MSS");
                    if (PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, "TratamentoDim") == 1 && !objSerie.Interna)
                        throw new Exception("O artigo " + sArtigo + " gere dimensões e não é aceite no MSS");

                    // With CFGCriaLoteDoc "1" and lots not used as serials, a missing lot sClLote
                    // is created. Its production date is DCTDTL, or the document date when that is
                    // empty, and its expiry is DCTDVL. Only lines with a tracking row qualify.
                    if (cDatabase.pGetParValue("CFGCriaLoteDoc") == "1" && cDatabase.pGetParValue("CFGLoteAsSerialNumber ") == "0")
                    {
                        if (dlinha != null)
                        {
                            try
                            {
                                DateTime dtTemp;
                                DateTime dtValidade;
                                if (dlinha["DCTDTL"].ToString() != "")
                                {
                                    dtTemp = cConversions.sysMSSDateToDateTime(dlinha["DCTDTL"].ToString());
                                }
                                else
                                {
                                    dtTemp = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                                }

                                dtValidade = cConversions.sysMSSDateToDateTime(dlinha["DCTDVL"].ToString());

                                if (!PrimaveraApp.Inventario.ArtigosLotes.Existe(sArtigo, sClLote))
                                    PrimaveraApp.Base.Artigos.CriaLote(sArtigo, ref sClLote, sClLote, dtTemp, dtValidade, sArmazem, sLocalizacao);
                            }
                            catch (Exception e)
                            {
                                // Rethrows with the message only, which the outer catch turns into
                                // sMsg.
                                throw new Exception(e.Message);
                            }
                        }
                    }

                    // Advances to the ERP position the next AdicionaLinha call is expected to
                    // fill.
                    iContaNL++;
                    VndBELinhaDocumentoVenda PriDocLin = null;

                    // Quantity comes from DCLQT2, or from DCLQTM for line types Q and P.
                    double qtd = cConversions.sysStringToDouble(Linha["DCLQT2"].ToString());
                    if (Linha["DCLTCL"].ToString() == "Q" || Linha["DCLTCL"].ToString() == "P")
                        qtd = cConversions.sysStringToDouble(Linha["DCLQTM"].ToString());
                        
                    // Default warehouse and location both come from field 4 of the salesman's
                    // USRACL.
                    string sArmz = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, cStrings.sMSSSEPACL);
                    var sLocaliza = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, cStrings.sMSSSEPACL);
                    // DOCArmazem "2" uses the article's suggested warehouse and location. "3" uses
                    // the header's DCCARO, or DCCARD when DCCARO is empty, for both values, and
                    // keeps the default when both are empty. "4" passes empty strings. Other
                    // values keep the salesman default.
                    if (drCabecalhoPRI["DOCArmazem"].ToString() == "2")
                    {
                        sArmz = PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, "ArmazemSugestao");
                        sLocaliza = PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, "LocalizacaoSugestao");
                    }
                    else if (drCabecalhoPRI["DOCArmazem"].ToString() == "3")
                    {
                        if (dtDCC["DCCARO"].ToString() != "" || dtDCC["DCCARD"].ToString() != "")
                        {
                            if (dtDCC["DCCARO"].ToString() != "")
                            {
                                sArmz = dtDCC["DCCARO"].ToString();
                                sLocaliza = dtDCC["DCCARO"].ToString();
                            }
                            else
                            {
                                sArmz = dtDCC["DCCARD"].ToString();
                                sLocaliza = dtDCC["DCCARD"].ToString();
                            }
                        }
                    }
                    else if (drCabecalhoPRI["DOCArmazem"].ToString() == "4")
                    {
                        sArmz = "";
                        sLocaliza = "";
                    }

                    // desconto and desconto1 hold the same DCLTDC value, as double and as float:
                    // the first goes to AdicionaLinha, the second to Desconto1.
                    double preco = cConversions.sysStringToDouble(Linha["DCLPRU"].ToString());
                    double desconto = cConversions.sysStringToDouble(Linha["DCLTDC"].ToString());
                    float desconto1 = (float)cConversions.sysStringToDouble(Linha["DCLTDC"].ToString());
                    Boolean atStock = false;
                    Boolean lMantemPreco = false;
                    bool bIvaIncluido = (Linha["DCLIVI"].ToString() == "S");

                    // For line types other than Q and P, when DCLUN2 is set and differs from
                    // DCLUND, the ERP converts the price into the DCLUN2 unit before the line is
                    // added.
                    if (Linha["DCLTCL"].ToString() != "Q" && Linha["DCLTCL"].ToString() != "P")
                    {
                        if ((Linha["DCLUN2"].ToString() != "") && (Linha["DCLUND"].ToString() != Linha["DCLUN2"].ToString()))
                            preco = PrimaveraApp.Base.Artigos.ConvertePrecoParaUnidade(sArtigo, Linha["DCLUN2"].ToString(), preco, true, 0, 1);
                    }


                    // Formula articles need quantity variables A, B and C.
                    string sFormula = PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, "FormulaSaidas");
                    string sField = "";
                    double dQtdVarA = 0;
                    double dQtdVarB = 0;
                    double dQtdVarC = 0;

                    if (sFormula != "")
                    {
                        Boolean lVarFormula = false;

                        // Each CFGFieldQtdVar parameter names a column of the line row to read.
                        // When no such column exists, the parameter is itself parsed as a number:
                        // "DCLCMP" reads that column, "2.5" gives the constant 2.5. Any configured
                        // variable sets lVarFormula.
                        sField = cDatabase.pGetParValue("CFGFieldQtdVarA");
                        if (sField != "")
                        {
                            if (Linha.Table.Columns.IndexOf(sField) >= 0)
                                dQtdVarA = cConversions.sysStringToDouble(Linha[sField].ToString());
                            else
                                dQtdVarA = cConversions.sysStringToDouble(sField);
                            lVarFormula = true;
                        }

                        sField = cDatabase.pGetParValue("CFGFieldQtdVarB");
                        if (sField != "")
                        {
                            if (Linha.Table.Columns.IndexOf(sField) >= 0)
                                dQtdVarB = cConversions.sysStringToDouble(Linha[sField].ToString());
                            else
                                dQtdVarB = cConversions.sysStringToDouble(sField);
                            lVarFormula = true;
                        }

                        sField = cDatabase.pGetParValue("CFGFieldQtdVarC");
                        if (sField != "")
                        {
                            if (Linha.Table.Columns.IndexOf(sField) >= 0)
                                dQtdVarC = cConversions.sysStringToDouble(Linha[sField].ToString());
                            else
                                dQtdVarC = cConversions.sysStringToDouble(sField);
                            lVarFormula = true;
                        }

                        // CFGFieldQuantidade, when set, replaces the line quantity in the same
                        // way.
                        sField = cDatabase.pGetParValue("CFGFieldQuantidade");
                        if (sField != "")
                        {
                            if (Linha.Table.Columns.IndexOf(sField) >= 0)
                                qtd = cConversions.sysStringToDouble(Linha[sField].ToString());
                            else
                                qtd = cConversions.sysStringToDouble(sField);
                        }

                        // Without configured variables, they are mapped from line dimensions by
                        // line type. A and V use the CFGPRICodVar parameters to pick DCLCMP,
                        // DCLLGR or, for V only, DCLALT. P takes DCLPES into variable A. Any other
                        // type is an error.
                        if (!lVarFormula)
                        {
                            int ierr = 0;

                            if (Linha["DCLTCL"].ToString() == "A")
                            {
                                // Example: CFGPRICodVarAArea 2 reads DCLCMP into variable A, 3
                                // reads DCLLGR, and any other value sets error 1.
                                switch (cConversions.sysStringToInt(cDatabase.pGetParValue("CFGPRICodVarAArea")))
                                {
                                    case 2: dQtdVarA = cConversions.sysStringToDouble(Linha["DCLCMP"].ToString());
                                        break;
                                    case 3: dQtdVarA = cConversions.sysStringToDouble(Linha["DCLLGR"].ToString());
                                        break;
                                    default: ierr = 1;
                                        break;
                                }

                                switch (cConversions.sysStringToInt(cDatabase.pGetParValue("CFGPRICodVarBArea")))
                                {
                                    case 2: dQtdVarB = cConversions.sysStringToDouble(Linha["DCLCMP"].ToString());
                                        break;
                                    case 3: dQtdVarB = cConversions.sysStringToDouble(Linha["DCLLGR"].ToString());
                                        break;
                                    default: ierr = 1;
                                        break;
                                }
                            }
                            else if (Linha["DCLTCL"].ToString() == "V")
                            {
                                switch (cConversions.sysStringToInt(cDatabase.pGetParValue("CFGPRICodVarAArea")))
                                {
                                    case 2: dQtdVarA = cConversions.sysStringToDouble(Linha["DCLCMP"].ToString());
                                        break;
                                    case 3: dQtdVarA = cConversions.sysStringToDouble(Linha["DCLLGR"].ToString());
                                        break;
                                    case 4: dQtdVarA = cConversions.sysStringToDouble(Linha["DCLALT"].ToString());
                                        break;
                                    default: ierr = 2;
                                        break;
                                }

                                switch (cConversions.sysStringToInt(cDatabase.pGetParValue("CFGPRICodVarBArea")))
                                {
                                    case 2: dQtdVarB = cConversions.sysStringToDouble(Linha["DCLCMP"].ToString());
                                        break;
                                    case 3: dQtdVarB = cConversions.sysStringToDouble(Linha["DCLLGR"].ToString());
                                        break;
                                    case 4: dQtdVarB = cConversions.sysStringToDouble(Linha["DCLALT"].ToString());
                                        break;
                                    default: ierr = 2;
                                        break;
                                }

                                switch (cConversions.sysStringToInt(cDatabase.pGetParValue("CFGPRICodVarCVolume")))
                                {
                                    case 2: dQtdVarC = cConversions.sysStringToDouble(Linha["DCLCMP"].ToString());
                                        break;
                                    case 3: dQtdVarC = cConversions.sysStringToDouble(Linha["DCLLGR"].ToString());
                                        break;
                                    case 4: dQtdVarC = cConversions.sysStringToDouble(Linha["DCLALT"].ToString());
                                        break;
                                    default: ierr = 2;
                                        break;
                                }
                            }
                            else if (Linha["DCLTCL"].ToString() == "P")
                            {
                                if (cConversions.sysStringToInt(cDatabase.pGetParValue("CFGPRICodVarAPESO")) == 2)
                                    dQtdVarA = cConversions.sysStringToDouble(Linha["DCLPES"].ToString());
                                else
                                    ierr = 4;
                            }
                            else
                                ierr = 3;

                            // Only the last error code set survives; any non-zero code aborts the
                            // document with the matching message.
                            switch (ierr)
                            {
                                case 1: throw new Exception("Artigo de fórmula. Configuração incorreta no driver para fórmulas de área!");
                                case 2: throw new Exception("Artigo de fórmula. Configuração incorreta no driver para fórmulas de volume!");
                                case 3: throw new Exception("Artigo de fórmula. Fórmula não foi configurada no driver!");
                                case 4: throw new Exception("Artigo de fórmula. Configuração incorreta no driver para fórmulas de peso!");
                                default: break;
                            }
                        }
                    }

                    VndBELinhaDocumentoVenda PriLinSoft = null;
                    VndBEDocumentoVenda PriDocSoft = null;
                    // A line with an origin document type DCLOTP is linked to line DCLOLN of that
                    // document. An unparsable origin number or line becomes 0 through TryParse.
                    if (Linha["DCLOTP"].ToString() != "")
                    {
                        string sOLTipo = Linha["DCLOTP"].ToString();
                        string sOLSerie = Linha["DCLOSR"].ToString();
                        int sOLNum;
                        int.TryParse(Linha["DCLOND"].ToString(), out sOLNum);
                        int iOLLinha;
                        int.TryParse(Linha["DCLOLN"].ToString(), out iOLLinha);

                        // A missing origin document does not fail: the line is added as a plain
                        // line.
                        if (PrimaveraApp.Vendas.Documentos.Existe(sCompany, sOLTipo, sOLSerie, sOLNum))
                        {

                            PriDocSoft = PrimaveraApp.Vendas.Documentos.Edita(sCompany, sOLTipo, sOLSerie, sOLNum);
                            // The origin line is read to check its open quantity.
                            PriLinSoft = PriDocSoft.Linhas.GetEdita(iOLLinha);
                            // On the first line of a credit note, the origin reference and issue
                            // reason are filled in. The reference points to the origin document's
                            // type, series and number.
                            if (iContaNL == 1 && (PrimaveraApp.Vendas.TabVendas.DaValorAtributo(dtDCC["DCCTPD"].ToString(), "SAFTTipoDocumento") == "NC"))
                            {
                                PriDoc.RefTipoDocOrig = PriDocSoft.Tipodoc;
                                PriDoc.RefSerieDocOrig = PriDocSoft.Serie;
                                PriDoc.RefDocOrig = PriDocSoft.NumDoc.ToString();

                                PriDoc.MotivoEmissao = cDatabase.pGetParValue("CFGPRIMotivoNC");
                                if (PriDoc.MotivoEmissao != "")
                                    PriDoc.DescricaoMotivoEmissao = PrimaveraApp.Base.MotivosEstorno.Edita(PriDoc.MotivoEmissao).Descricao;

                            }
                            // With CFGIgnoraTransformacaoPRI "S", the line is transformed only
                            // while the origin line has enough open quantity, otherwise it is
                            // added as a plain line. Example: origin 10 with 7 satisfied leaves 3,
                            // so a quantity of 5 becomes a plain line and 3 or less a transformed
                            // one. Any other setting transforms.
                            if (cDatabase.pGetParValue("CFGIgnoraTransformacaoPRI") != "S" || (cDatabase.pGetParValue("CFGIgnoraTransformacaoPRI") == "S" && PriLinSoft.Quantidade - PriLinSoft.QuantSatisfeita >= qtd))
                                PrimaveraApp.Vendas.Documentos.AdicionaLinhaTransformada(PriDoc, sOLTipo, sOLNum, iOLLinha, ref sCompany, ref sOLSerie, qtd);
                            else
                                PrimaveraApp.Vendas.Documentos.AdicionaLinha(PriDoc, sArtigo, ref qtd, ref sArmz, ref sLocaliza, preco, desconto, sClLote, dQtdVarA, dQtdVarB, dQtdVarC, 0, 0, 0, 0, lMantemPreco, bIvaIncluido);
                            // Marks lines added against an existing origin, so lot, discount and
                            // price are written again below.
                            atStock = true;
                        }
                        else
                            PrimaveraApp.Vendas.Documentos.AdicionaLinha(PriDoc, sArtigo, ref qtd, ref sArmz, ref sLocaliza, preco, desconto, sClLote, dQtdVarA, dQtdVarB, dQtdVarC, 0, 0, 0, 0, lMantemPreco, bIvaIncluido);

                    }
                    else
                        PrimaveraApp.Vendas.Documentos.AdicionaLinha(PriDoc, sArtigo, ref qtd, ref sArmz, ref sLocaliza, preco, desconto, sClLote, dQtdVarA, dQtdVarB, dQtdVarC, 0, 0, 0, 0, lMantemPreco, bIvaIncluido);

                    // Fetches the ERP line just added; GetEdita positions are 1-based.
                    PriDocLin = PriDoc.Linhas.GetEdita(iContaNL);
                    // A value discount DCLVD1 cannot be combined with percentage discounts DCLTD2
                    // or DCLTD3.
                    if (cConversions.sysStringToDouble(Linha["DCLVD1"].ToString()) > 0)
                    {
                        if ((cConversions.sysStringToDouble(Linha["DCLTD2"].ToString()) > 0) || (cConversions.sysStringToDouble(Linha["DCLTD3"].ToString()) > 0))
                            throw new Exception("Desconto em valor e em precentagem em simultâneo não são suportados!");
                    }

                    // Forces the computed warehouse when the line holds a different one.
                    if (PriDocLin.Armazem != sArmz)
                    {
                        PriDocLin.Armazem = sArmz;
                        PriDocLin.Localizacao = sArmz;
                    }

                    // For articles with any dimension set, positions are walked forward until the
                    // line whose article matches, so PriDocLin and iContaNL land on this article's
                    // own line.
                    if ((PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, "Dimensao1") != "") || (PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, "Dimensao2") != "") || (PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, "Dimensao3") != ""))
                    {
                        while (PriDocLin.Artigo != sArtigo)
                        {
                            iContaNL++;
                            PriDocLin = PriDoc.Linhas.GetEdita(iContaNL);
                        }
                    }

                    // Conversion factor reset to 1; the unit block below replaces it when the line
                    // uses another unit.
                    PriDocLin.FactorConv = 1;
                    // Stock date equals the document date and time.
                    DateTime dDataStock = cConversions.sysMSSDateTimeToDateTime(dtDCC["DCCDTA"].ToString() + dtDCC["DCCHOR"].ToString());
                    PriDocLin.DataStock = dDataStock;

                    // When DOCCateg is "2" and CFGReservaQtdEncOrc is "1", the line reserves the
                    // lower of current stock and quantity. Stock is read by article and warehouse,
                    // plus lot when set, and no stock row counts as 0. Example: stock 4 and
                    // quantity 10 reserve 4; stock 12 reserves 10.
                    if ((drCabecalhoPRI != null) && drCabecalhoPRI["DOCCateg"].ToString() == "2" && cDatabase.pGetParValue("CFGReservaQtdEncOrc") == "1")
                    {
                        dynamic stockinic = null;
                        double qtdReservada = 0;
                        sqlAux = "SELECT stkactual FROM artigoarmazem WHERE Artigo = '" + sArtigo.Replace("'", "''") + "'and Armazem = '" + sArmz.Replace("'", "''") + "'";
                        if (sClLote != "")
                            sqlAux = sqlAux + " and Lote = '" + sClLote.Replace("'", "''") + "'";
                        objConsulta = PrimaveraApp.Consulta(sqlAux);
                        if (!objConsulta.Vazia())
                        {
                            objConsulta.Inicio();
                            stockinic = objConsulta.Valor("stkactual");
                        }
                        else { stockinic = 0; }

                        if (stockinic > qtd)
                            PriDocLin.QuantReservada = qtd;
                        else
                        {
                            qtdReservada = (double)stockinic;
                            PriDocLin.QuantReservada = qtdReservada;
                        }
                    }

                    string sNumDoc = "";
                    int iLinDoc = 0;

                    bool OTrec = false;

                    // A line with ACL field 23 filled belongs to a technical-service intervention.
                    // The process is looked up, its article line updated, and the process ID
                    // stored on the sales line.
                    if (cStrings.sysExtractString(Linha["DCLACL"].ToString(), 23, cStrings.sMSSSEPACL) != "")
                    {
                        if (PriDocSoft != null)
                        {
                            // With an origin document, the process and its article line are found
                            // through the origin line's stock-line ID in the service tables.
                            PriLinSoft = PriDocSoft.Linhas.GetEdita(cConversions.sysStringToInt(Linha["DCLOLN"].ToString()));
                            sqlAux = "SELECT DISTINCT PRO.ID AS ID , AI.LinhaStkID AS IDLINHA, AI.NumLInha AS iLinha FROM STP_Processos PRO WITH (NOLOCK) ";
                            sqlAux += "RIGHT JOIN STP_Intervencoes Inter WITH (NOLOCK) ON Pro.ID = Inter.ProcessoID ";
                            sqlAux += "RIGHT JOIN STP_ArtigosIntervencao AI WITH (NOLOCK) ON Inter.ID = AI.IntervencaoID ";
                            sqlAux += "WHERE AI.LinhaStkID = '" + PriLinSoft.IdLinha + "'";
                            objConsulta = PrimaveraApp.Consulta(sqlAux);
                            if (!objConsulta.Vazia())
                            {
                                objConsulta.Inicio();
                                sNumDoc = objConsulta.Valor("ID");
                                iLinDoc = objConsulta.Valor("iLinha");
                            }
                        }

                        // Invoice-like SAF-T types (FT, FS, FR, ND, NC) mark the intervention
                        // article as invoiced. Any other type, including the empty type of a
                        // re-integrated document, leaves it open.
                        if (sTipoSAFT == "FT" || sTipoSAFT == "FS" || sTipoSAFT == "FR" || sTipoSAFT == "ND" || sTipoSAFT == "NC")
                            OTrec = true;
                        else
                            OTrec = false;

                        string sOTDoc = "SRVC";
                        string sOTSerie = Linha["DCLOSR"].ToString();
                        string iOTNDoc = Linha["DCLOND"].ToString();
                        StpBEProcesso objPriOT = null;
                        StpBETipos.StpEstadoFacturacaoLinha eFactLin = StpBETipos.StpEstadoFacturacaoLinha.Facturado;
                        if (sNumDoc != "")
                            objPriOT = PrimaveraApp.ServicosTecnicos.Processos.EditaId(sNumDoc);
                        else
                        {

                            // With no process found yet, DCLOSR may carry "type.series": e.g.
                            // "ABC.X" gives type ABC and series X, otherwise type SRVC is kept
                            // with the whole value as series. The process code is then
                            // type/branch/series/number, and the article line is DCLOLN.
                            if (sOTSerie.IndexOf(".") > 0)
                            {
                                sOTDoc = sOTSerie.Substring(0, sOTSerie.IndexOf("."));
                                sOTSerie = sOTSerie.Substring(sOTSerie.IndexOf(".") + 1, sOTSerie.Length - (sOTSerie.IndexOf(".") + 1));

                            }
                            objPriOT = PrimaveraApp.ServicosTecnicos.Processos.EditaCodigo(sOTDoc + "/" + sCompany + "/" + sOTSerie + "/" + iOTNDoc);
                            iLinDoc = cConversions.sysStringToInt(Linha["DCLOLN"].ToString());
                        }


                        // If no process is found, the catch rolls back the whole document.
                        if (objPriOT == null)
                            throw new Exception("O processo " + sOTDoc + "/" + sCompany + "/" + sOTSerie + "/" + iOTNDoc + " não existe no ERP!");
                        // The intervention number comes from ACL field 23 of the line.
                        StpBEIntervencao objPriOTIntv = PrimaveraApp.ServicosTecnicos.Intervencoes.EditaNumero(objPriOT.ID, cConversions.sysStringToInt(cStrings.sysExtractString(Linha["DCLACL"].ToString(), 23, cStrings.sMSSSEPACL)));
                        if (OTrec == false)
                            eFactLin = StpBETipos.StpEstadoFacturacaoLinha.EmAberto;
                        // The intervention's article line at iLinDoc gets the billing state, this
                        // document's ID and the new line's ID, and the intervention is saved.
                        if (objPriOTIntv != null)
                        {
                            objPriOTIntv.ArtigosIntervencao.GetEdita(iLinDoc).EstadoFacturacao = eFactLin;
                            objPriOTIntv.ArtigosIntervencao.GetEdita(iLinDoc).CabecDocID = PriDoc.ID;
                            objPriOTIntv.ArtigosIntervencao.GetEdita(iLinDoc).LinhaStkID = PriDocLin.IdLinha;
                            objPriOTIntv.EstadoRegisto = (StdBETipos.EnumEstadoRegisto)(1);

                            PrimaveraApp.ServicosTecnicos.Intervencoes.Actualiza(objPriOTIntv, "");
                        }

                        string processoID = objPriOT.ID;
                        PriDocLin.ProcessoID = processoID;

                    }

                    // Formula articles keep the line quantity in QuantFormula.
                    if (sFormula != "")
                        PriDocLin.QuantFormula = qtd;

                    // Lines added against an existing origin get the incoming lot, first discount
                    // and unit price written again.
                    if (atStock)
                    {
                        if (sClLote != "")
                            PriDocLin.Lote = sClLote;
                        PriDocLin.Desconto1 = desconto1;
                        if (PriDocLin.PrecUnit != preco)
                            PriDocLin.PrecUnit = preco;
                    }

                    // Line VAT rate and code come from DCLTXI and DCLIVA; the code may be replaced
                    // below for some customers.
                    float fTaxaIvaLinha = (float)cConversions.sysStringToDouble(Linha["DCLTXI"].ToString());
                    string strTaxaIVA = Linha["DCLIVA"].ToString();
                    PriDocLin.TaxaIva = fTaxaIvaLinha;

                    //IVA voltar a calcular caso seja documento migrado no zero
                    Boolean lTxAlterada = false;
                    // When the header VAT total DCCVIV is zero, the VAT code is replaced by the
                    // company parameter matching the customer's regime and market. Regime 1 with
                    // market "1" uses CodigoIvaIntracom, 1 with "0" IvaReverseCharge, 5 with "2"
                    // CodigoIvaExterno, and 5 with "0" CodigoIvaIsento. The rate stays DCLTXI.
                    if ((objPriCliente != null) && (cConversions.sysStringToDouble(dtDCC["DCCVIV"].ToString()) == 0))
                    {
                        if (((objPriCliente.RegimeIvaReembolsos == 1) && (objPriCliente.TipoMercado == "1"))
                            || ((objPriCliente.RegimeIvaReembolsos == 1) && (objPriCliente.TipoMercado == "0"))
                            || ((objPriCliente.RegimeIvaReembolsos == 5) && (objPriCliente.TipoMercado == "2"))
                            || ((objPriCliente.RegimeIvaReembolsos == 5) && (objPriCliente.TipoMercado == "0")))
                        {
                            lTxAlterada = true;
                        }
                    }
                    if (lTxAlterada)
                    {
                        if ((objPriCliente.RegimeIvaReembolsos == 1) && (objPriCliente.TipoMercado == "1"))
                            strTaxaIVA = PrimaveraApp.Base.Parametros.Edita().CodigoIvaIntracom;
                        else if ((objPriCliente.RegimeIvaReembolsos == 1) && (objPriCliente.TipoMercado == "0"))
                            strTaxaIVA = PrimaveraApp.Base.Parametros.Edita().IvaReverseCharge;
                        else if ((objPriCliente.RegimeIvaReembolsos == 5) && (objPriCliente.TipoMercado == "2"))
                            strTaxaIVA = PrimaveraApp.Base.Parametros.Edita().CodigoIvaExterno;
                        else if ((objPriCliente.RegimeIvaReembolsos == 5) && (objPriCliente.TipoMercado == "0"))
                            strTaxaIVA = PrimaveraApp.Base.Parametros.Edita().CodigoIvaIsento;
                    }
                    PriDocLin.CodIva = strTaxaIVA;
                    

                    // Groups this line into one of the four header VAT slots by comparing the text
                    // of the header rate with fTaxaIvaLinha.ToString(). If the header stores "23.00" and
                    // the float prints "23", no slot matches and the line is left out of the
                    // summary.
                    for (i = 0; i < 4; i++)
                    {
      
                        if (dtDCC["DCCTX" + (i + 1)].ToString() == fTaxaIvaLinha.ToString())
                        {
                            Taxas[i] = strTaxaIVA;
                            Taxas[i + 4] = fTaxaIvaLinha.ToString();
                            // Incidence from field 3 and VAT value from field 26 of the line ACL
                            // are added to the slot's running totals. Example: two 23% lines with
                            // incidence 100 and 50 leave the slot at "150".
                            Taxas[i + 8] = (cConversions.sysStringToDouble(Taxas[i + 8]) +
                                            cConversions.sysStringToDouble(cStrings.sysExtractString(Linha["DCLACL"].ToString(), 3, cStrings.sMSSSEPACL))).ToString();
                            Taxas[i + 12] = (cConversions.sysStringToDouble(Taxas[i + 12]) + cConversions.sysStringToDouble(cStrings.sysExtractString(Linha["DCLACL"].ToString(), 26, cStrings.sMSSSEPACL))).ToString();
                            break;
                        }
                    }
  
                    double dTempIEC = 1;
                    double totalIEC = 0;
                    double totalEco = 0;
                    double totalEco1 = 0;
                    string UN2aux = "";
                    double dTemp = 0;

                    // Up to three extra taxes per line (DCLI1V to DCLI3V) are sorted by the
                    // CFGPriTipoImp parameters: "2" adds to the IEC value, "3" to the ecotax, and
                    // other values ignore the tax.
                    if (cConversions.sysStringToDouble(Linha["DCLI1V"].ToString()) > 0)
                    {
                        dTemp = cConversions.sysStringToDouble(Linha["DCLI1V"].ToString());
                        // With VAT-inclusive prices, the tax value has VAT removed and is rounded
                        // to 6 decimals. Example: 1.23 at 23% becomes 1.23 / 1.23 = 1.0.
                        if (Linha["DCLIVI"].ToString() == "S")
                            dTemp = Math.Round(cConversions.sysStringToDouble(Linha["DCLI1V"].ToString()) / (1 + (cConversions.sysStringToDouble(Linha["DCLTXI"].ToString()) / 100)), 6);

                        switch (cDatabase.pGetParValue("CFGPriTipoImp1"))
                        {
                            case "2":
                                totalIEC = totalIEC + dTemp;
                                break;
                            case "3":
                                // In base-unit mode the ecotax per unit is divided by the factor
                                // from DCLUN2 to the article's base unit. The factor comes from
                                // the article's units or, when that is 0, from the generic unit
                                // conversion. Example: 0.60 per box of 12 gives 0.05 per unit, and
                                // a quantity of 3 totals 0.60 × 3 = 1.80.
                                if (cDatabase.pGetParValue("CFGIntegraPelaUnidadeBase") == "1")
                                {
                                    UN2aux = "UnidadeBase";
                                    string UN1aux = PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, UN2aux);
                                    UN2aux = "FactorConversao";
                                    if (UN1aux != Linha["DCLUN2"].ToString())
                                        dTempIEC = PrimaveraApp.Base.ArtigosUnidades.DaValorAtributo(sArtigo, Linha["DCLUN2"].ToString(), UN1aux, UN2aux);
                                    
                                    if (dTempIEC == 0)
                                        dTempIEC = PrimaveraApp.Base.UnidadesConversao.DaValorAtributo(Linha["DCLUN2"].ToString(), UN1aux, UN2aux);

                                    totalEco = totalEco + Math.Round(dTemp / dTempIEC, 6);
                                    totalEco1 = totalEco1 + Math.Round(dTemp * qtd, 2);
                                }
                                else
                                {
                                    // Otherwise the per-unit value is used as is, and the total
                                    // uses DCLQT2, rounded to 2 decimals.
                                    totalEco = totalEco + dTemp;
                                    totalEco1 = totalEco1 + Math.Round(dTemp * cConversions.sysStringToDouble(Linha["DCLQT2"].ToString()), 2);
                                }
                                break;
                        }
                    }

                    // Second extra tax, handled like the first.
                    if (cConversions.sysStringToDouble(Linha["DCLI2V"].ToString()) > 0)
                    {
                        dTemp = cConversions.sysStringToDouble(Linha["DCLI2V"].ToString());
                        if (Linha["DCLIVI"].ToString() == "S")
                            dTemp = Math.Round(cConversions.sysStringToDouble(Linha["DCLI2V"].ToString()) / (1 + (cConversions.sysStringToDouble(Linha["DCLTXI"].ToString()) / 100)), 6);


                        switch (cDatabase.pGetParValue("CFGPriTipoImp2"))
                        {
                            case "2":
                                totalIEC = totalIEC + dTemp;
                                break;
                            case "3":
                                if (cDatabase.pGetParValue("CFGIntegraPelaUnidadeBase") == "1")
                                {
                                    UN2aux = "UnidadeBase";
                                    string UN1aux = PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, UN2aux);
                                    UN2aux = "FactorConversao";
                                    if (UN1aux != Linha["DCLUN2"].ToString())
                                        dTempIEC = PrimaveraApp.Base.ArtigosUnidades.DaValorAtributo(sArtigo, Linha["DCLUN2"].ToString(), UN1aux, UN2aux);
                                
                                    if (dTempIEC == 0)
                                        dTempIEC = PrimaveraApp.Base.UnidadesConversao.DaValorAtributo(Linha["DCLUN2"].ToString(), UN1aux, UN2aux);

                                    totalEco = totalEco + Math.Round(dTemp / dTempIEC, 6);
                                    totalEco1 = totalEco1 + Math.Round(dTemp * qtd, 2);
                                }
                                else
                                {
                                    totalEco = totalEco + dTemp;
                                    totalEco1 = totalEco1 + Math.Round(dTemp * cConversions.sysStringToDouble(Linha["DCLQT2"].ToString()), 2);
                                }
                                break;
                        }
                    }

                    // Third extra tax, handled like the first.
                    if (cConversions.sysStringToDouble(Linha["DCLI3V"].ToString()) > 0)
                    {
                        dTemp = cConversions.sysStringToDouble(Linha["DCLI3V"].ToString());
                        if (Linha["DCLIVI"].ToString() == "S")
                            dTemp = Math.Round(cConversions.sysStringToDouble(Linha["DCLI3V"].ToString()) / (1 + (cConversions.sysStringToDouble(Linha["DCLTXI"].ToString()) / 100)), 6);

                        switch (cDatabase.pGetParValue("CFGPriTipoImp3"))
                        {
                            case "2":
                                totalIEC = totalIEC + dTemp;
                                break;
                            case "3":
                                if (cDatabase.pGetParValue("CFGIntegraPelaUnidadeBase") == "1")
                                {
                                    UN2aux = "UnidadeBase";
                                    string UN1aux = PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, UN2aux);
                                    UN2aux = "FactorConversao";
                                    if (UN1aux != Linha["DCLUN2"].ToString())
                                        dTempIEC = PrimaveraApp.Base.ArtigosUnidades.DaValorAtributo(sArtigo, Linha["DCLUN2"].ToString(), UN1aux, UN2aux);

                                    if (dTempIEC == 0)
                                        dTempIEC = PrimaveraApp.Base.UnidadesConversao.DaValorAtributo(Linha["DCLUN2"].ToString(), UN1aux, UN2aux);

                                    totalEco = totalEco + Math.Round(dTemp / dTempIEC, 6);
                                    totalEco1 = totalEco1 + Math.Round(dTemp * qtd, 2);
                                }
                                else
                                {
                                    totalEco = totalEco + dTemp;
                                    totalEco1 = totalEco1 + Math.Round(dTemp * cConversions.sysStringToDouble(Linha["DCLQT2"].ToString()), 2);
                                }
                                break;
                        }
                    }

                    // IEC and ecotax are written only when positive, with the line's VAT code and
                    // rate.
                    if (totalIEC > 0)
                    {
                        PriDocLin.CodIvaIEC = strTaxaIVA;
                        PriDocLin.TaxaIvaIEC = fTaxaIvaLinha;
                        PriDocLin.ValorIEC = totalIEC;
                    }

                    if (totalEco > 0)
                    {
                        PriDocLin.CodIvaEcotaxa = strTaxaIVA;
                        PriDocLin.TaxaIvaEcotaxa = fTaxaIvaLinha;
                        PriDocLin.Ecotaxa = totalEco;
                        PriDocLin.TotalEcotaxa = totalEco1;
                    }

                    // Serial numbers collected from dtDCT take precedence; otherwise a single
                    // serial from lot-as-serial mode is attached.
                    if (objPriNumerosSerie != null && objPriNumerosSerie.NumItens > 0)
                    {
                        PriDocLin.NumerosSerie = objPriNumerosSerie;
                    }
                    else if (sNSerie != "")
                    {
                        objPriNumeroSerie = new BasBENumeroSerie();
                        objPriNumeroSerie.NumeroSerie = sNSerie;
                        objPriNumeroSerie.Modulo = moduleV;

                        objPriNumerosSerie = new BasBENumerosSerie();
                        objPriNumerosSerie.Insere(objPriNumeroSerie);

                        PriDocLin.NumerosSerie = objPriNumerosSerie;
                    }

                    string sUM = PriDocLin.Unidade;
                    // For Q and P lines, a unit in ACL field 25 that differs from DCLUND or the
                    // ERP unit replaces the line unit, with factor DCLQTD / DCLQTM. Example:
                    // DCLQTD 12 and DCLQTM 1 give a factor of 12.
                    if (Linha["DCLTCL"].ToString() == "Q" || Linha["DCLTCL"].ToString() == "P")
                    {

                        if ((cStrings.sysExtractString(Linha["DCLACL"].ToString(), 25, cStrings.sMSSSEPACL) != "")
                            && (((Linha["DCLUND"].ToString() != cStrings.sysExtractString(Linha["DCLACL"].ToString(), 25, cStrings.sMSSSEPACL))
                            || (sUM != cStrings.sysExtractString(Linha["DCLACL"].ToString(), 25, cStrings.sMSSSEPACL)))))
                        {
                            PriDocLin.Unidade = cStrings.sysExtractString(Linha["DCLACL"].ToString(), 25, cStrings.sMSSSEPACL);
                            PriDocLin.FactorConv = cConversions.sysStringToDouble(Linha["DCLQTD"].ToString()) / cConversions.sysStringToDouble(Linha["DCLQTM"].ToString());
                        }
                    }
                    else if (Linha["DCLUN2"].ToString() != "")
                    {
                        // Other lines with DCLUN2 take that unit when base-unit integration is on,
                        // or when it differs from DCLUND or the ERP unit.
                        if ((cDatabase.pGetParValue("CFGIntegraPelaUnidadeBase") == "1") ||
                            ((Linha["DCLUND"].ToString() != Linha["DCLUN2"].ToString()) || (sUM != Linha["DCLUN2"].ToString())))
                        {
                            PriDocLin.Unidade = Linha["DCLUN2"].ToString();

                            // Base-unit mode converts the line to the article's base unit when
                            // DCLUN2 differs: quantity times factor, with the price converted by
                            // the ERP. Example: 2 boxes with a factor of 6 become 12 base units.
                            if (cDatabase.pGetParValue("CFGIntegraPelaUnidadeBase") == "1")
                            {
                                string UN2auxB = "UnidadeBase";
                                string UN1aux = PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, UN2auxB);
                                UN2auxB = "FactorConversao";
                                if (UN1aux != Linha["DCLUN2"].ToString())
                                {
                                    PriDocLin.Unidade = UN1aux;
                                    double dTempFC = (double)PrimaveraApp.Base.ArtigosUnidades.DaValorAtributo(sArtigo, Linha["DCLUN2"].ToString(), UN1aux, UN2auxB);
                                    if (dTempFC == 0)
                                        dTempFC = (double)PrimaveraApp.Base.UnidadesConversao.DaValorAtributo(Linha["DCLUN2"].ToString(), UN1aux, UN2auxB);
                                    PriDocLin.FactorConv = dTempFC;
                                    PriDocLin.Quantidade = qtd * dTempFC;
                                    PriDocLin.PrecUnit = PrimaveraApp.Base.Artigos.ConvertePrecoParaUnidadeBase(sArtigo, Linha["DCLUN2"].ToString(), preco, true, 0, 1);
                                }
                                
                            }
                            else
                            {
                                // Otherwise the factor is DCLQTD / DCLQT2, e.g. 24 / 2 = 12.
                                PriDocLin.FactorConv = (cConversions.sysStringToDouble(Linha["DCLQTD"].ToString()) / cConversions.sysStringToDouble(Linha["DCLQT2"].ToString()));
                            }
                        }
                    }

                    //Descontos

                    float dTD2 = (float)cConversions.sysStringToDouble(Linha["DCLTD2"].ToString());
                    float dTD3 = (float)cConversions.sysStringToDouble(Linha["DCLTD3"].ToString());

                    // Second and third percentage discounts come straight from DCLTD2 and DCLTD3.
                    PriDocLin.Desconto2 = dTD2;
                    PriDocLin.Desconto3 = dTD3;

                    // Non-G lines take their VAT, net price and commercial discount from the
                    // incoming values.
                    if (dtDCC["DCCTIP"].ToString() != "G")
                    {
                        double dVatTemp = cConversions.sysStringToDouble(cStrings.sysExtractString(Linha["DCLACL"].ToString(), 3, cStrings.sMSSSEPACL));
                        double dVIGlobal = 0;
                        // VAT comes from ACL field 26 when present. Otherwise it is the ACL field
                        // 3 base times DCLTXI, rounded to 2 decimals: 100 at 23% gives 23.00,
                        // added to the dTDV slot whose header rate equals DCLTXI.
                        if (cStrings.sysExtractString(Linha["DCLACL"].ToString(), 26, cStrings.sMSSSEPACL) != "")
                            dVIGlobal = cConversions.sysStringToDouble(cStrings.sysExtractString(Linha["DCLACL"].ToString(), 26, cStrings.sMSSSEPACL));
                        else
                        {
                            dVIGlobal = Math.Round(dVatTemp * (cConversions.sysStringToDouble(Linha["DCLTXI"].ToString()) / 100), 2);

                            if (cConversions.sysStringToDouble(Linha["DCLTXI"].ToString()) == cConversions.sysStringToDouble(dtDCC["DCCTX1"].ToString()))
                            {
                                dTDV1 = dTDV1 + dVIGlobal;
                                iNDV1++;
                            }
                            else if (cConversions.sysStringToDouble(Linha["DCLTXI"].ToString()) == cConversions.sysStringToDouble(dtDCC["DCCTX2"].ToString()))
                            {
                                dTDV2 = dTDV2 + dVIGlobal;
                                iNDV2++;
                            }
                            else if (cConversions.sysStringToDouble(Linha["DCLTXI"].ToString()) == cConversions.sysStringToDouble(dtDCC["DCCTX3"].ToString()))
                            {
                                dTDV3 = dTDV3 + dVIGlobal;
                                iNDV3++;
                            }
                            else if (cConversions.sysStringToDouble(Linha["DCLTXI"].ToString()) == cConversions.sysStringToDouble(dtDCC["DCCTX4"].ToString()))
                            {
                                dTDV4 = dTDV4 + dVIGlobal;
                                iNDV4++;
                            }
                        }

                        PriDocLin.TotalIva = dVIGlobal;
                        PriDocLin.PrecoLiquido = cConversions.sysStringToDouble(cStrings.sysExtractString(Linha["DCLACL"].ToString(), 34, cStrings.sMSSSEPACL));
                        PriDocLin.DescontoComercial = cConversions.sysStringToDouble(Linha["DCLVLD"].ToString());
                        PriDocLin.TotalDA = cConversions.sysStringToDouble(Linha["DCLVLD"].ToString());
                        // A line with origin type, series and a non-zero number sets iOT, which
                        // later keeps the recalculated line values.
                        if ((Linha["DCLOTP"].ToString() != "") && (Linha["DCLOSR"].ToString() != "") && (cConversions.sysStringToInt(Linha["DCLOND"].ToString()) != 0))
                        {
                            iOT = 1;
                        }
                    }

                    // Each line carries the document salesman, plus that salesman's commission
                    // when it is positive.
                    PriDocLin.Vendedor = svendedor;
                    VndBEVendedor objVendedor = null;
                    if ((svendedor != null) && (svendedor != ""))
                        objVendedor = PrimaveraApp.Vendas.Vendedores.Edita(svendedor);

                    if ((objVendedor != null) && (objVendedor.Comissao > 0))
                        PriDocLin.Comissao = objVendedor.Comissao;
                    
                    // A line delivery date DCLDTE that differs from the header's is used;
                    // otherwise the header DCCDTE is used when set.
                    if (Linha["DCLDTE"].ToString() != "" && (dtDCC["DCCDTE"].ToString() != Linha["DCLDTE"].ToString()))
                        PriDocLin.DataEntrega = cConversions.sysMSSDateToDateTime(Linha["DCLDTE"].ToString());
                    else
                    {
                        if (dtDCC["DCCDTE"].ToString() != "")
                            PriDocLin.DataEntrega = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTE"].ToString());
                    }

                    // The incoming description DCLDSA replaces the ERP one unless they differ only
                    // in letter case.
                    if (PriDocLin.Descricao.ToUpper() != Linha["DCLDSA"].ToString().ToUpper())
                        PriDocLin.Descricao = Linha["DCLDSA"].ToString();

                    // Art cativo
                    //Remover as linhas caso o art. seja cativo
                    int iLinCount = PriDoc.Linhas.NumItens;
                    if (Linha["DCLACP"].ToString() == "A")
                    {
                        while (iLinCount > iContaNL)
                        {
                            PriDoc.Linhas.Remove(iLinCount);
                            iLinCount = PriDoc.Linhas.NumItens;
                        }
                    }

                    // ACL field 15 "F" moves every line whose article equals ACL field 16 to this
                    // line's warehouse and location.
                    if (cStrings.sysExtractString(Linha["DCLACL"].ToString(), 15, cStrings.sMSSSEPACL) == "F")
                    {
                        for (int k = 1, iTotalLinhas = PriDoc.Linhas.NumItens; k <= iTotalLinhas; k++)
                        {
                            PriDocLin = PriDoc.Linhas.GetEdita(k);
                            if (PriDocLin.Artigo == cStrings.sysExtractString(Linha["DCLACL"].ToString(), 16, cStrings.sMSSSEPACL))
                            {
                                PriDocLin.Armazem = sArmz;
                                PriDocLin.Localizacao = sLocaliza;
                            }
                        }
                    }

                    // A value discount records the product line in listaLinhas, then adds a
                    // special discount line right after it. The discount line takes the amount in
                    // ACL field 24 and the product line's VAT code and rate, and iContaNL moves
                    // onto it.
                    if (cConversions.sysStringToDouble(Linha["DCLVD1"].ToString()) > 0)
                    {
                        string sTaxaIVA = Linha["DCLIVA"].ToString();
                        float fTaxaIVA = (float)cConversions.sysStringToDouble(Linha["DCLTXI"].ToString());

                        linhareferencia objVLinha = new linhareferencia();
                        // iidx and idLinhaOrigem identify the product line, so the pass after
                        // recalculation finds the discount line at the next position.
                        objVLinha.iidx = iContaNL;
                        objVLinha.dVDesconto = cConversions.sysStringToDouble(Linha["DCLVLD"].ToString());
                        objVLinha.dVDescontoIVA = cConversions.sysStringToDouble(cStrings.sysExtractString(Linha["DCLACL"].ToString(), 24, cStrings.sMSSSEPACL));
                        objVLinha.dVTotalIVA = cConversions.sysStringToDouble(cStrings.sysExtractString(Linha["DCLACL"].ToString(), 26, cStrings.sMSSSEPACL));
                        objVLinha.idLinhaOrigem = PriDoc.Linhas.GetEdita(iContaNL).IdLinha;
                        objVLinha.dTaxaIva = cConversions.sysStringToDouble(Linha["DCLTXI"].ToString());
                        objVLinha.sCodIva = Linha["DCLIVA"].ToString();
                        objVLinha.bIvaInc = (Linha["DCLIVI"].ToString() == "S");

                        listaLinhas.Add(objVLinha);

                        iContaNL++;
                        BasBETiposGcp.vdTipoLinhaEspecial TLE = BasBETiposGcp.vdTipoLinhaEspecial.vdTLEDescontoValor;
                        PrimaveraApp.Vendas.Documentos.AdicionaLinhaEspecial(PriDoc, TLE, cConversions.sysStringToDouble(cStrings.sysExtractString(Linha["DCLACL"].ToString(), 24, cStrings.sMSSSEPACL)), "");
                        PriDoc.Linhas.GetEdita(iContaNL).CodIva = sTaxaIVA;
                        PriDoc.Linhas.GetEdita(iContaNL).TaxaIva = fTaxaIVA;
                    }

                    // When the back-office field map has no default for DCL field row 15, a
                    // non-empty DCLOBS is added as a comment line after the line.
                    DataTable dt = cDatabase.BO_RunQryWithResult("select FMDefValue from BOERPFieldMaps where FMTableID = 'DCL' and FMNSQL = 11 and FMFldRowId = 15", out sMsg);
                    if (dt.Rows.Count == 0)
                    {
                        field = "";
                    }
                    else
                    {
                        field = dt.Rows[0][0].ToString();
                    }

                    if (field == "" || field == null)
                    {
                        if (Linha["DCLOBS"].ToString() != "")
                        {
                            iContaNL++;
                            BasBETiposGcp.vdTipoLinhaEspecial tle = BasBETiposGcp.vdTipoLinhaEspecial.vdTLEComentario;
                            PrimaveraApp.Vendas.Documentos.AdicionaLinhaEspecial(PriDoc, tle, 0, Linha["DCLOBS"].ToString());
                        }
                    }
                    
                }

                // With CFGSetObsComGuiaGlobalPRI "S" and a guide number DCCNGC above 0, a comment
                // line citing the transport guide is added after all lines.
                if ((cDatabase.pGetParValue("CFGSetObsComGuiaGlobalPRI") == "S") && (cConversions.sysStringToInt(dtDCC["DCCNGC"].ToString()) > 0))
                {
                    iContaNL++;
                    BasBETiposGcp.vdTipoLinhaEspecial tle = BasBETiposGcp.vdTipoLinhaEspecial.vdTLEComentario;
                    PrimaveraApp.Vendas.Documentos.AdicionaLinhaEspecial(PriDoc, tle, 0, "Documento referente à guia de circulação " + dtDCC["DCCEGC"].ToString() + " "
                        + cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 23, cStrings.sMSSSEPACL) + " "
                        + dtDCC["DCCSGC"].ToString() + " / " + dtDCC["DCCNGC"].ToString());
                }

                objPriResumoIvas = null;
                objPriResumoIva = null;

                // Non-G documents get a VAT summary built from the used Taxas slots; a slot is
                // used when some line matched its header rate.
                if (dtDCC["DCCTIP"].ToString() != "G")
                {
                    objPriResumoIvas = new BasBEResumoIvas();
                    int j = 0;
                    objPriResumoIva = null;
                    Boolean lResumo = false;

                    for (j = 0; j < 4; j++)
                    {
                        if (Taxas[j] != null)
                        {
                            objPriResumoIva = new BasBEResumoIva();
                            objPriResumoIva.Modulo = moduleV;
                            objPriResumoIva.TaxaIva = cConversions.sysStringToDouble(Taxas[j + 4]);
                            objPriResumoIva.Incidencia = cConversions.sysStringToDouble(Taxas[j + 8]);
                            objPriResumoIva.Valor = cConversions.sysStringToDouble(Taxas[j + 12]);
                            objPriResumoIva.Filial = sCompany;
                            objPriResumoIva.Tipodoc = sDocCode;
                            objPriResumoIva.Serie = sdocSerie;
                            objPriResumoIva.NumDoc = iDocNum;
                            objPriResumoIva.CodIva = Taxas[j];
                            // Each summary entry gets a new GUID.
                            objPriResumoIva.ID = PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true);
                            objPriResumoIvas.Insere(objPriResumoIva);
                            objPriResumoIva = null;
                            lResumo = true;
                        }
                    }

                    // No slot used: a single zero entry with the ERP's code for rate 0.
                    if (lResumo == false)
                    {
                        objPriResumoIva = new BasBEResumoIva();
                        objPriResumoIva.Modulo = moduleV;
                        objPriResumoIva.TaxaIva = 0.0;
                        objPriResumoIva.Incidencia = 0.0;
                        objPriResumoIva.Valor = 0.0;
                        objPriResumoIva.Filial = sCompany;
                        objPriResumoIva.Tipodoc = sDocCode;
                        objPriResumoIva.Serie = sdocSerie;
                        objPriResumoIva.NumDoc = iDocNum;
                        objPriResumoIva.CodIva = PrimaveraApp.Base.Iva.DaIva(0f);
                        objPriResumoIva.ID = PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true);
                        objPriResumoIvas.Insere(objPriResumoIva);
                    }

                    PriDoc.ResumoIva = objPriResumoIvas;
                }
                
                
                // Takes a copy of every line's values before CalculaValoresTotais runs.
                var objPriLinhas = new List<valoresLinhasVendas>();
                for (int jj = 1; jj <= PriDoc.Linhas.NumItens; jj++)
                {
                    var objPriLinha = new valoresLinhasVendas();
                    objPriLinha.dDescontoComercial = PriDoc.Linhas.GetEdita(jj).DescontoComercial;
                    objPriLinha.dPrecoLiquido = PriDoc.Linhas.GetEdita(jj).PrecoLiquido;
                    objPriLinha.dPrecUnit = PriDoc.Linhas.GetEdita(jj).PrecUnit;
                    objPriLinha.dTotalDA = PriDoc.Linhas.GetEdita(jj).TotalDA;
                    objPriLinha.dTotalDC = PriDoc.Linhas.GetEdita(jj).TotalDC;
                    objPriLinha.dTotalIliquido = PriDoc.Linhas.GetEdita(jj).TotalIliquido;
                    objPriLinha.dTotalIva = PriDoc.Linhas.GetEdita(jj).TotalIva;
                    objPriLinha.dTotalDF = PriDoc.Linhas.GetEdita(jj).TotalDF;
                    objPriLinha.dTotalECOTaxa = PriDoc.Linhas.GetEdita(jj).TotalEcotaxa;
                    objPriLinha.dTotalIEC = PriDoc.Linhas.GetEdita(jj).TotalIEC;
                    objPriLinha.dValorIEC = PriDoc.Linhas.GetEdita(jj).ValorIEC;
                    objPriLinha.dBaseIncidencia = PriDoc.Linhas.GetEdita(jj).BaseIncidencia;
                    objPriLinha.dBaseCalculoIncidencia = PriDoc.Linhas.GetEdita(jj).BaseCalculoIncidencia;
                    objPriLinha.dECOTAXA = PriDoc.Linhas.GetEdita(jj).Ecotaxa;
                    objPriLinha.iIndice = jj;
                    objPriLinhas.Add(objPriLinha);
                }
                
                
                // Recomputes the document totals in the ERP.
                PrimaveraApp.Vendas.Documentos.CalculaValoresTotais(PriDoc);

                // Without origin-linked lines, every line whose type is not "40" gets its copied
                // values back, so the incoming figures replace the recalculated ones.
                if (iOT == 0)
                {
                    for (int k = 0; k < objPriLinhas.Count; k++)
                    {
                        if (PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).TipoLinha != "40")
                        {
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).DescontoComercial = objPriLinhas[k].dDescontoComercial;
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).PrecoLiquido = objPriLinhas[k].dPrecoLiquido;
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).PrecUnit = objPriLinhas[k].dPrecUnit;
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).TotalDA = objPriLinhas[k].dTotalDA;
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).TotalDC = objPriLinhas[k].dTotalDC;
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).TotalIliquido = objPriLinhas[k].dTotalIliquido;
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).TotalIva = objPriLinhas[k].dTotalIva;
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).TotalDF = objPriLinhas[k].dTotalDF;
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).TotalEcotaxa = objPriLinhas[k].dTotalECOTaxa;
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).TotalIEC = objPriLinhas[k].dTotalIEC;
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).ValorIEC = objPriLinhas[k].dValorIEC;
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).BaseIncidencia = objPriLinhas[k].dBaseIncidencia;
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).BaseCalculoIncidencia = objPriLinhas[k].dBaseCalculoIncidencia;
                            PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).Ecotaxa = objPriLinhas[k].dECOTAXA;
                            continue;
                        }
                        else
                        {
                            // A "40" line directly after a product line recorded in listaLinhas is
                            // that product's discount line; its VAT and the product line's VAT are
                            // set from the recorded values.
                            if (listaLinhas.Exists(x => x.idLinhaOrigem == PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice - 1).IdLinha && x.iidx == objPriLinhas[k].iIndice - 1))
                            {
                                double dValorDesconto = 0, dValorDescontoIVA = 0, dDescontoIVA = 0, dVTotalIVA = 0;
                                bool bIvaInc = false;
                                float fTaxaIva = 0;
                                string sCodIva = "";

                                // Each query selects the matching entry (same position and
                                // IdLinha) and copies one field from it.
                                listaLinhas.Where(x => x.idLinhaOrigem == PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice - 1).IdLinha && x.iidx == objPriLinhas[k].iIndice - 1).ToList().ForEach(s => dValorDesconto = s.dVDesconto);
                                listaLinhas.Where(x => x.idLinhaOrigem == PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice - 1).IdLinha && x.iidx == objPriLinhas[k].iIndice - 1).ToList().ForEach(s => dValorDescontoIVA = s.dVDescontoIVA);
                                listaLinhas.Where(x => x.idLinhaOrigem == PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice - 1).IdLinha && x.iidx == objPriLinhas[k].iIndice - 1).ToList().ForEach(s => dVTotalIVA = s.dVTotalIVA);
                                listaLinhas.Where(x => x.idLinhaOrigem == PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice - 1).IdLinha && x.iidx == objPriLinhas[k].iIndice - 1).ToList().ForEach(s => fTaxaIva = (float)s.dTaxaIva);
                                listaLinhas.Where(x => x.idLinhaOrigem == PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice - 1).IdLinha && x.iidx == objPriLinhas[k].iIndice - 1).ToList().ForEach(s => sCodIva = s.sCodIva);
                                listaLinhas.Where(x => x.idLinhaOrigem == PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice - 1).IdLinha && x.iidx == objPriLinhas[k].iIndice - 1).ToList().ForEach(s => bIvaInc = s.bIvaInc);

                                // calcular o IVA do desconto
                                if (bIvaInc == false)
                                {
                                    // Without VAT included and with a positive rate, the discount
                                    // VAT is value times rate, e.g. 10 at 23% gives 2.30.
                                    if (fTaxaIva > 0)
                                        dDescontoIVA = dValorDesconto * (fTaxaIva / 100);
                                    else
                                        dDescontoIVA = dValorDesconto;

                                    
                                } else
                                {
                                    // With VAT included, the discount VAT is ACL field 24 minus
                                    // DCLVLD, e.g. 12.30 − 10.00 = 2.30.
                                    dDescontoIVA = dValorDescontoIVA - dValorDesconto;
                                }

                                // The product line's total VAT becomes its ACL field 26 value plus
                                // the discount VAT.
                                double dVTotalIVATemp = dVTotalIVA + dDescontoIVA;

                                PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice-1).ValorLiquidoDesconto = dValorDesconto;
                                PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice - 1).IvaValorDesconto = dDescontoIVA;
                                PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice - 1).TotalIva = dVTotalIVATemp;

                                // The discount line gets the discount VAT and the product line's
                                // VAT code and rate, repeated for ecotax and IEC.
                                PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).TotalIva = dDescontoIVA;
                                PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).TaxaIva = fTaxaIva;
                                PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).CodIva = sCodIva;
                                PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).CodIvaEcotaxa = sCodIva;
                                PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).CodIvaIEC = sCodIva;
                                PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).TaxaIvaEcotaxa = fTaxaIva;
                                PriDoc.Linhas.GetEdita(objPriLinhas[k].iIndice).TaxaIvaIEC = fTaxaIva;
                            }
                        }
                    }
                }

                // After recalculation, an empty summary gets one zero entry. For non-G documents
                // with entries, the summary is rebuilt from Taxas, replacing the recalculated one;
                // G documents with entries keep it.
                objPriResumoIvas = PriDoc.ResumoIva;
                if (objPriResumoIvas.NumItens <= 0)
                {
                    objPriResumoIva = new BasBEResumoIva();
                    objPriResumoIva.Modulo = moduleV;
                    objPriResumoIva.TaxaIva = 0.0;
                    objPriResumoIva.Incidencia = 0.0;
                    objPriResumoIva.Valor = 0.0;
                    objPriResumoIva.Filial = sCompany;
                    objPriResumoIva.Tipodoc = sDocCode;
                    objPriResumoIva.Serie = sdocSerie;
                    objPriResumoIva.NumDoc = iDocNum;
                    objPriResumoIva.CodIva = PrimaveraApp.Base.Iva.DaIva(0f);
                    objPriResumoIva.ID = PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true);
                    objPriResumoIvas.Insere(objPriResumoIva);
                    PriDoc.ResumoIva = objPriResumoIvas;
                }
                else if (dtDCC["DCCTIP"].ToString() != "G")
                {
                    objPriResumoIvas = new BasBEResumoIvas();
                    int j = 0;
                    objPriResumoIva = null;
                    Boolean lResumo = false;

                    for (j = 0; j < 4; j++)
                    {
                        if (Taxas[j] != null)
                        {
                            objPriResumoIva = new BasBEResumoIva();
                            objPriResumoIva.Modulo = moduleV;
                            objPriResumoIva.TaxaIva = cConversions.sysStringToDouble(Taxas[j + 4]);
                            objPriResumoIva.Incidencia = cConversions.sysStringToDouble(Taxas[j + 8]);
                            objPriResumoIva.Valor = cConversions.sysStringToDouble(Taxas[j + 12]);
                            objPriResumoIva.Filial = sCompany;
                            objPriResumoIva.Tipodoc = sDocCode;
                            objPriResumoIva.Serie = sdocSerie;
                            objPriResumoIva.NumDoc = iDocNum;
                            objPriResumoIva.CodIva = Taxas[j];
                            objPriResumoIva.ID = PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true);
                            objPriResumoIvas.Insere(objPriResumoIva);
                            objPriResumoIva = null;
                            lResumo = true;
                        }
                    }

                    if (lResumo == false)
                    {
                        objPriResumoIva = new BasBEResumoIva();
                        objPriResumoIva.Modulo = moduleV;
                        objPriResumoIva.TaxaIva = 0.0;
                        objPriResumoIva.Incidencia = 0.0;
                        objPriResumoIva.Valor = 0.0;
                        objPriResumoIva.Filial = sCompany;
                        objPriResumoIva.Tipodoc = sDocCode;
                        objPriResumoIva.Serie = sdocSerie;
                        objPriResumoIva.NumDoc = iDocNum;
                        objPriResumoIva.CodIva = PrimaveraApp.Base.Iva.DaIva(0f);
                        objPriResumoIva.ID = PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true);
                        objPriResumoIvas.Insere(objPriResumoIva);
                    }

                    PriDoc.ResumoIva = objPriResumoIvas;
                }

                // Header totals come from the incoming document: discount DCCVDC, total DCCTDC,
                // VAT DCCVIV and goods DCCVLI.
                PriDoc.TotalDesc = cConversions.sysStringToDouble(dtDCC["DCCVDC"].ToString());
                PriDoc.TotalDocumento = cConversions.sysStringToDouble(dtDCC["DCCTDC"].ToString());

                // Header IEC and ecotax sum DCCI1V to DCCI3V using the same CFGPriTipoImp sorting
                // as the lines.
                double totalIECA = 0;
                double totalEcoA = 0;

                if (cConversions.sysStringToDouble(dtDCC["DCCI1V"].ToString()) > 0)
                {
                    switch (cDatabase.pGetParValue("CFGPriTipoImp1"))
                    {
                        case "2":
                            totalIECA = totalIECA + cConversions.sysStringToDouble(dtDCC["DCCI1V"].ToString());
                            break;
                        case "3":
                            totalEcoA = totalEcoA + cConversions.sysStringToDouble(dtDCC["DCCI1V"].ToString());
                            break;
                    }
                }

                if (cConversions.sysStringToDouble(dtDCC["DCCI2V"].ToString()) > 0)
                {
                    switch (cDatabase.pGetParValue("CFGPriTipoImp2"))
                    {
                        case "2":
                            totalIECA = totalIECA + cConversions.sysStringToDouble(dtDCC["DCCI2V"].ToString());
                            break;
                        case "3":
                            totalEcoA = totalEcoA + cConversions.sysStringToDouble(dtDCC["DCCI2V"].ToString());
                            break;
                    }
                }

                if (cConversions.sysStringToDouble(dtDCC["DCCI3V"].ToString()) > 0)
                {
                    switch (cDatabase.pGetParValue("CFGPriTipoImp3"))
                    {
                        case "2":
                            totalIECA = totalIECA + cConversions.sysStringToDouble(dtDCC["DCCI3V"].ToString());
                            break;
                        case "3":
                            totalEcoA = totalEcoA + cConversions.sysStringToDouble(dtDCC["DCCI3V"].ToString());
                            break;
                    }
                }

                // IEC is written only when positive; ecotax is always written, as 0 when no tax
                // applies.
                if (totalIECA > 0)
                {
                    PriDoc.TotalIEC = totalIECA;
                }

                //mudar campos de Ecotaxa e IEC
                if (totalEcoA > 0)
                {
                    PriDoc.TotalEcotaxa = totalEcoA;
                }
                else
                {
                    PriDoc.TotalEcotaxa = 0;
                }

                PriDoc.TotalIva = cConversions.sysStringToDouble(dtDCC["DCCVIV"].ToString());
                PriDoc.TotalMerc = cConversions.sysStringToDouble(dtDCC["DCCVLI"].ToString());
                PriDoc.TotalOutros = 0;

                // With CFGPRIRecalculaIntegracao "1", an unsigned document in an internal series
                // goes back to automatic calculation; the Interna check uses objSerie loaded at
                // the start.
                if (cDatabase.pGetParValue("CFGPRIRecalculaIntegracao") == "1")
                {
                    if (dtDCC["DCCSIG"].ToString() == "")
                    {
                        PrimaveraApp.Base.Series.Edita("V", PriDoc.Tipodoc, PriDoc.Serie);
                        if (objSerie.Interna == true)
                            PriDoc.CalculoManual = false;
                    }
                }

                // The salesman row's ERP user, when set, becomes the document user.
                if (drCurrentSalesman["USRUtilizador"].ToString() != "")
                    PriDoc.Utilizador = drCurrentSalesman["USRUtilizador"].ToString();

                // Saves the document, then reloads it so the user-field helpers work on the stored
                // copy. A helper failure throws only when it returns false with a message.
                PrimaveraApp.Vendas.Documentos.Actualiza(PriDoc);

                PriDoc = PrimaveraApp.Vendas.Documentos.Edita(sCompany, sDocCode, sdocSerie, iDocNum);
                if (!PreencheCamposUtilizadorVNDCab(ref PriDoc, dtDCC, "DCC", srv_database, sMSSProductVersion, out sMsg) && sMsg != "")
                    throw new Exception(sMsg);

                if (!PreencheCamposUtilizadorVNDLin(ref PriDoc, dtDCL, "DCL", srv_database, sMSSProductVersion, out sMsg) && sMsg != "")
                    throw new Exception(sMsg);

                // Second save, now with the user fields.
                PrimaveraApp.Vendas.Documentos.Actualiza(PriDoc);

                //Estado confirmado
                if (drCabecalhoPRI["DOCEstado"].ToString() != null && drCabecalhoPRI["DOCEstado"].ToString() != "")
                {
                    // A configured DOCEstado is applied in its own save.
                    PriDoc = PrimaveraApp.Vendas.Documentos.Edita(sCompany, sDocCode, sdocSerie, iDocNum);
                    PriDoc.Estado = drCabecalhoPRI["DOCEstado"].ToString();
                    PrimaveraApp.Vendas.Documentos.Actualiza(PriDoc);
                    PriDoc = PrimaveraApp.Vendas.Documentos.Edita(sCompany, sDocCode, sdocSerie, iDocNum);
                }
                
                //verifica se no xml tem aviso de Anulção
                PriDoc = PrimaveraApp.Vendas.Documentos.Edita(sCompany, sDocCode, sdocSerie, iDocNum);
                // Cancels a newly integrated or re-integrated document when requested, with reason
                // DCCMTA.
                if (dtDCC["DCCANU"].ToString() == "S")
                {
                    PrimaveraApp.Vendas.Documentos.AnulaDocumento(sCompany, sDocCode, sdocSerie, iDocNum, dtDCC["DCCMTA"].ToString());
                }

                // Payments are handled only for documents not cancelled that have payment rows;
                // the first row's DCPTIP sets the payment mode.
                if (dtDCC["DCCANU"].ToString() != "S" && dtDCP != null && dtDCP.Length != 0)
                {
                    DataRow dtLinha = dtDCP[0];
                    if (dtLinha["DCPTIP"].ToString() != "")
                    {
                        PriDoc = PrimaveraApp.Vendas.Documentos.Edita(sCompany, sDocCode, sdocSerie, iDocNum);
                        PriDoc.ModoPag = dtLinha["DCPTIP"].ToString();
                        PrimaveraApp.Vendas.Documentos.Actualiza(PriDoc);
                    }

                    // Needs CFGLancaTesouraria "1" and a liquidation document type set on the
                    // sales type. pDocTesouraria then receives the last liquidation in that type's
                    // default series at the document date, and a message from it aborts the
                    // document.
                    if ((cDatabase.pGetParValue("CFGLancaTesouraria") == "1") && dtDCC["DCCANU"].ToString() != "S")
                    {
                        string sDocLiq = "DocumentoLiqAGerar";

                        string sSerieTes = PrimaveraApp.Vendas.TabVendas.DaValorAtributo(sDocCode, sDocLiq).ToString();

                        if (sSerieTes != "")
                        {
                            string sSerieTesSel = PrimaveraApp.Base.Series.DaSerieDefeito("M", sSerieTes, PriDoc.DataDoc);
                            // Next number minus one is the last number issued, e.g. next 15 gives
                            // liquidation 14.
                            int iDocNumTes = PrimaveraApp.Base.Series.ProximoNumero("M", sSerieTes, sSerieTesSel, false) - 1;

                            pDocTesouraria(PrimaveraApp.PagamentosRecebimentos.Liquidacoes.Edita(sCompany, sSerieTes, sSerieTesSel, iDocNumTes), dtDCC, dtDCP, drCurrentSalesman, out sMsg, PriDoc);
                            if (sMsg != "")
                                throw new Exception(sMsg);
                        }
                    }
                }

                // Restrictions lifted at the start are written back inside the transaction, so a
                // later failure rolls back both the lift and the document.
                if (iCreditMode == 1)
                {
                    objPriCliente.TipoCredito = "2";
                    PrimaveraApp.Base.Clientes.Actualiza(objPriCliente);
                }

                if (iCreditMode == 2)
                {
                    objPriCliente.LimiteCredValor = true;
                    objPriCliente.Limitecredito = dCreditValue;
                    PrimaveraApp.Base.Clientes.Actualiza(objPriCliente);
                }

                if (iCreditMode == 3)
                {
                    objPriCliente.LimiteIdadeSaldo = iCreditIdade;
                    objPriCliente.LimiteValorSaldo = dCreditSaldo;
                    objPriCliente.LimiteCredIdade = true;
                    PrimaveraApp.Base.Clientes.Actualiza(objPriCliente);
                }


                // Commit; sMsg is cleared so messages left by successful helper calls do not count
                // as errors.
                PrimaveraApp.TerminaTransaccao();
                bEmTransaccao = false;
                sMsg = "";

                // Printing runs after the commit. An exception from it makes the method return
                // false while the document stays saved, with no rollback because bEmTransaccao is
                // already false.
                if (drCabecalhoPRI["DOCImprime"].ToString() == "1")
                {
                    PrimaveraApp.Vendas.Documentos.ImprimeDocumento(sDocCode, sdocSerie, iDocNum, sCompany, 0, "", false, "", 1);
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes the returned message.
                sMsg = ex.Message;

                // Rolls back only an open transaction, undoing document, process and customer
                // changes together.
                if (bEmTransaccao)
                    PrimaveraApp.DesfazTransaccao();

                bEmTransaccao = false;
            }

            // True only when no message remains.
            return sMsg == "";
        }
    }
}
