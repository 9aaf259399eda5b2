/*
 * Imports one purchase document into the Primavera purchases module. The inputs are a header row
 * (dtDCC), its line rows (dtDCL) and optional detail rows (dtDCT) that carry lots and serial
 * numbers. The configuration row found for the document type decides how the document is built.
 * Everything runs in one ERP transaction: an existing document is either only cancelled or checked
 * and has its lines rebuilt, and a new document gets a full header first. Every line is then
 * added, adjusted and saved, the document is reloaded for user fields, saved again, optionally
 * cancelled, committed and optionally printed. Any exception rolls back the open transaction and
 * becomes the returned message.
 */
using BasBE100;
using CmpBE100;
using ErpBS100;
using MSSDatabase;
using MSSDriver;
using MSSDUtils;
using SQLiteUtils;
using StdBE100;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VndBE100;

namespace SolsaVio
{
    public partial class cPrimavera
    {
        /// <summary>
        /// Returns true only when sMsg is empty at the end. Every exception is caught in one place,
        /// where its message goes to sMsg and any open transaction is undone. Callers read the
        /// error text from sMsg rather than from an exception.
        /// </summary>
        public static bool pDocCompras(DataRow dtDCC, DataRow[] dtDCL, DataTable dtDCT, DataTable dtDCG, DataRow[] dtDCP, DataRow drCurrentSalesman, cSQLiteDatabase srv_database, String sMSSProductVersion, out string sMsg)
        {
            // Holds the first detail row matching the current line. It is reset to null for each
            // line and stays null when dtDCT is null or nothing matches, and a null value skips
            // lot creation for that line.
            DataRow drDCT;
            sMsg = "";
            // True when the document already exists in Primavera. Existing documents keep their
            // header, and their stored lines are cleared and rebuilt from dtDCL.
            bool bIsEditMode = false;
            // Tells the catch block whether to roll back. It is cleared right after each commit,
            // so a failure after committing, such as in printing, does not call DesfazTransaccao.
            bool bTransactionOpened = false;
            String sCampoObs = "";
            try
            {
                //vê-se se o tipo documento sendo recebido é incompativel com o tipo documento recebido
                if (dtDCC.Table.TableName == "RCC") { throw (new Exception("Erro de conferência de categoria de documento. Existem recibos configurados com categoria diferente de Recibo")); }

                // Finds the document configuration by the MSS type code. Its DOCVndCli, DOCEstado,
                // DOCArmazem and DOCImprime columns steer later steps. A non-empty sMsg from the
                // lookup is rethrown so it reaches the shared catch.
                DataRow drDocumento = cDriver.pGetDocumentByMSSCode(dtDCC["DCCTPD"].ToString(), out sMsg);
                if (sMsg != "") { throw (new Exception(sMsg)); }
                String sTipoDoc = dtDCC["DCCTPD"].ToString(); //tipo de documento que vem na tabela de documentos
                String sSerie = dtDCC["DCCSER"].ToString();
                // Int32.Parse throws on a non-numeric DCCNDC before any transaction is open, so
                // the catch only reports the message.
                int iNumero = Int32.Parse(dtDCC["DCCNDC"].ToString());
                // The branch comes from the active company context, not from the row. All
                // existence checks, edits, cancellations and printing use it.
                String sFilial = PrimaveraApp.Base.Filiais.CodigoFilial;
                String sMSSFieldExtra = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 38, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");
                if (drDocumento["DOCVndCli"].ToString() == "2" && MSSDUtils.cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 38, MSSDUtils.cStrings.sMSSSEPACL).Replace(MSSDUtils.cStrings.sMSSETX.ToString(), "") == "")
                {
                    String sSalesMan = cDatabase.sSalesMan; //vendedor por defeito
                }
                // This fresh entity is used only for new documents. When the document exists, it
                // is replaced by the result of Edita.
                CmpBE100.CmpBEDocumentoCompra CmpDocumento = new CmpBE100.CmpBEDocumentoCompra();
                // The transaction opens before the existence check. The early cancellation, the
                // line rebuild, both saves and the final cancellation therefore commit or roll
                // back together.
                PrimaveraApp.IniciaTransaccao();
                bTransactionOpened = true;
                // The document is identified by branch, type (DCCTPD), series (DCCSER) and number
                // (DCCNDC).
                if (PrimaveraApp.Compras.Documentos.Existe(sFilial, sTipoDoc, sSerie, iNumero))
                {
                    CmpDocumento = PrimaveraApp.Compras.Documentos.Edita(sFilial, sTipoDoc, sSerie, iNumero);
                    bIsEditMode = true;
                    // An existing document sent with DCCANU "S" is only cancelled, and the
                    // cancellation is committed before returning.
                    if (!CmpDocumento.Anulado && dtDCC["DCCANU"].ToString() == "S")
                    {
                        PrimaveraApp.Compras.Documentos.AnulaDocumento(sFilial, sTipoDoc, sSerie, iNumero, dtDCC["DCCMTA"].ToString());
                        PrimaveraApp.TerminaTransaccao();
                        bTransactionOpened = false;
                        // Returns with sMsg still empty. Line rebuilding, user fields and printing
                        // are all skipped.
                        return true;
                    }
                    // An existing document may be re-imported only when its stored date equals
                    // DCCDTA and its stored signature equals DCCSIG. Either difference aborts the
                    // import and rolls back.
                    if ((DateTime.Compare(CmpDocumento.DataDoc, cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString())) != 0) || (dtDCC["DCCSIG"].ToString() != CmpDocumento.Assinatura))
                    {
                        throw (new Exception("O documento já existe com uma data e/ou uma hash diferente, por isso não é possível re-integrar!"));
                    }
                }
                // Purchase documents are always created with entity type "F".
                String sTipoEntidade = "F";
                String sCodEntidade = dtDCC["DCCCLI"].ToString();
                String sNome = dtDCC["DCCNOM"].ToString();
                String sMorada = dtDCC["DCCMOR"].ToString();
                String sLocalidade = dtDCC["DCCLOC"].ToString();
                String sCodigoPostal = dtDCC["DCCCPT"].ToString();
                String sNumContribuinte = dtDCC["DCCNCT"].ToString();
                // Drops a leading "F." prefix, matched without regard to case: "f.123" becomes
                // "123". Codes shorter than two characters are left unchanged.
                if (sCodEntidade.Length >= 2 && sCodEntidade.Substring(0, 2).ToUpper() == "F.")
                {
                    sCodEntidade = sCodEntidade.Substring(2, sCodEntidade.Length - 2);
                }

                // The supplier is loaded even in edit mode. Here it only supplies the default
                // payment condition used when DCCCVD is empty.
                BasBE100.BasBEFornecedor Fornecedor = PrimaveraApp.Base.Fornecedores.Edita(sCodEntidade); //obtemos o fornecedor para saber qual a condição padrão atribuída
                string sCondPag = "";
                if (dtDCC["DCCCVD"].ToString() == "")
                {
                    sCondPag = Fornecedor.CondPag;//se no mss não venha preenchido voltamos a ir buscar a condição de pagamento por defeito
                }
                else
                {
                    sCondPag = dtDCC["DCCCVD"].ToString();
                }
                // Header fields are written only for new documents. An existing document keeps its
                // stored header, and only its lines are replaced below.
                if (!bIsEditMode)
                {
                    CmpDocumento.Tipodoc = sTipoDoc;
                    CmpDocumento.Serie = sSerie;
                    CmpDocumento.TipoEntidade = sTipoEntidade;
                    CmpDocumento.Entidade = sCodEntidade;
                    // PreencheDadosRelacionados runs once type, series and entity are set. Payment
                    // condition, name, address, postal code and tax number are assigned after it,
                    // so the row's values replace what it filled in.
                    PrimaveraApp.Compras.Documentos.PreencheDadosRelacionados(CmpDocumento);
                    CmpDocumento.CondPag = sCondPag;//condição de Pagamento

                    CmpDocumento.Nome = sNome;//nome do fornecedor que vem no documento
                    CmpDocumento.Morada = sMorada;
                    CmpDocumento.Localidade = sLocalidade;
                    CmpDocumento.CodigoPostal = sCodigoPostal;//código Postal
                    CmpDocumento.NumContribuinte = sNumContribuinte;
                    // An alternative delivery address is used only when DCCEMO is non-empty and
                    // differs from the main address DCCMOR. Both LocalidadeEntrega and
                    // CodPostalLocalidadeEntrega take DCCELO.
                    if (dtDCC["DCCEMO"].ToString() != "" && dtDCC["DCCEMO"].ToString() != dtDCC["DCCMOR"].ToString())
                    {
                        String sLocalizacao = dtDCC["DCCEMO"].ToString();
                        String sCodLocalizacao = dtDCC["DCCELO"].ToString();
                        String sCodigoPostalLocalizacao = dtDCC["DCCECP"].ToString();
                        CmpDocumento.UtilizaMoradaAlternativaEntrega = true;
                        CmpDocumento.EntidadeDescarga = CmpDocumento.Entidade;
                        if (dtDCC["DCCLCE"].ToString() != "")
                        {
                            CmpDocumento.MoradaAlternativaEntrega = dtDCC["DCCLCE"].ToString();
                        }
                        CmpDocumento.MoradaEntrega = sLocalizacao;
                        CmpDocumento.LocalidadeEntrega = sCodLocalizacao;
                        CmpDocumento.CodPostalEntrega = sCodigoPostalLocalizacao;
                        CmpDocumento.CodPostalLocalidadeEntrega = sCodLocalizacao;
                    }
                    if (dtDCC["DCCTIP"].ToString() == "G")
                    {
                        // For "G" documents the loading place joins address, postal code and
                        // locality and keeps at most 50 characters. For example, "Street 1" + ", "
                        // + "1000" + " " + "City" gives "Street 1, 1000 City".
                        String sMoradaGuia = cStrings.sysLeft(dtDCC["DCCMOR"].ToString() + ", " + dtDCC["DCCCPT"].ToString() + " " + dtDCC["DCCLOC"].ToString(), 50);
                        String sMatricula = dtDCC["DCCVIA"].ToString();
                        CmpDocumento.LocalCarga = sMoradaGuia;
                        // The loading date-time comes from fields 21 and 22 of the DCCACL list,
                        // concatenated and then converted. The same value is built again for the
                        // loading record below.
                        CmpDocumento.DataHoraCarga = cConversions.sysMSSDateTimeToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL) + cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL));
                        CmpDocumento.Matricula = sMatricula;
                    }
                    // NumDoc is set to the MSS number instead of taking the next number in the
                    // series. The numerator adjustment at the end of the header block keeps the
                    // series consistent with it.
                    CmpDocumento.NumDoc = iNumero;
                    String sNumero = dtDCC["DCCRQC"].ToString();
                    CmpDocumento.NumDocExterno = sNumero;
                    DateTime dDtDoc = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                    CmpDocumento.DataDoc = dDtDoc;
                    DateTime dDtVenc;
                    // Type "P" documents take their due date from DCCDTE. All other types use
                    // DCCDTV.
                    if (dtDCC["DCCTIP"].ToString() == "P")
                    {
                        dDtVenc = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTE"].ToString());
                    }
                    else
                    {
                        dDtVenc = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTV"].ToString());
                    }
                    CmpDocumento.DataVenc = dDtVenc;
                    String sObservacao = dtDCC["DCCOBS"].ToString();
                    CmpDocumento.Observacoes = sObservacao;
                    // The state from the document configuration is applied only when one is
                    // configured. Otherwise the document keeps the value set by the ERP.
                    if (drDocumento["DOCEstado"].ToString() != null && drDocumento["DOCEstado"].ToString() != "")
                    {
                        CmpDocumento.Estado = drDocumento["DOCEstado"].ToString();
                    }
                    // cd collects loading and unloading data. It is attached to the document only
                    // when one of the two loading branches sets bUpdateCargaDescarga. Delivery
                    // data filled in the DCCEMO block is attached only together with loading data.
                    BasBE100.BasBECargaDescarga cd = new BasBE100.BasBECargaDescarga();
                    bool bUpdateCargaDescarga = false;
                    if (dtDCC["DCCTIP"].ToString() == "G")
                    {
                        cd.DataHoraCarga = cConversions.sysMSSDateTimeToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL) + cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL));
                        cd.MoradaCarga = dtDCC["DCCMOR"].ToString();
                        cd.CodPostalCarga = dtDCC["DCCCPT"].ToString();
                        cd.LocalidadeCarga = dtDCC["DCCLOC"].ToString();
                        cd.PaisCarga = dtDCC["DCCPAI"].ToString();
                        bUpdateCargaDescarga = true;
                    }
                    else if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 16, cStrings.sMSSSEPACL) != "")
                    {

                        // Documents that are not type "G" take loading data from DCCACL fields 16
                        // to 19, but only when field 16 is non-empty. The date-time again comes
                        // from fields 21 and 22.
                        cd.DataHoraCarga = cConversions.sysMSSDateTimeToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL) + cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL));
                        cd.MoradaCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 16, cStrings.sMSSSEPACL);
                        cd.LocalidadeCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 17, cStrings.sMSSSEPACL);
                        cd.CodPostalCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 18, cStrings.sMSSSEPACL);
                        cd.PaisCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 19, cStrings.sMSSSEPACL);
                        bUpdateCargaDescarga = true;
                    }
                    if (dtDCC["DCCEMO"].ToString() != "" && dtDCC["DCCEMO"].ToString() != dtDCC["DCCMOR"].ToString())
                    {
                        // Uses the same DCCEMO test as the header block. The unloading date-time
                        // is DCCDTD followed by DCCHRD, converted together.
                        cd.UsaMoradaAlternativaEntrega = true;
                        cd.EntidadeDescarga = CmpDocumento.Entidade;
                        if (dtDCC["DCCLCE"].ToString() != "")
                        {
                            cd.MoradaAlternativaEntrega = dtDCC["DCCLCE"].ToString();
                        }
                        cd.DataHoraDescarga = cConversions.sysMSSDateTimeToDateTime(dtDCC["DCCDTD"].ToString() + dtDCC["DCCHRD"].ToString());
                        cd.MoradaEntrega = dtDCC["DCCEMO"].ToString();
                        cd.LocalidadeEntrega = dtDCC["DCCELO"].ToString();
                        cd.CodPostalEntrega = dtDCC["DCCECP"].ToString();
                        cd.PaisEntrega = dtDCC["DCCEPA"].ToString();
                    }
                    if (bUpdateCargaDescarga)
                    {
                        // The plate (DCCVIA) and, when DCCACL field 13 is non-empty, the
                        // ATDocCodeID are added only to a record that is being attached.
                        cd.Matricula = dtDCC["DCCVIA"].ToString();
                        if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 13, cStrings.sMSSSEPACL) != "")
                        {
                            cd.ATDocCodeID = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 13, cStrings.sMSSSEPACL);
                        }
                        CmpDocumento.CargaDescarga = cd;
                    }
                    //Regime de IVA de caixa foi marcado
                    if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 28, cStrings.sMSSSEPACL) == "S")
                    {
                        // DCCACL field 28 equal to "S" turns on cash VAT handling for the
                        // document.
                        CmpDocumento.TrataIvaCaixa = true;
                    }

                    //assinatura dos documentos
                    if (dtDCC["DCCSIG"].ToString() != "" && (!bIsEditMode))
                    {
                        // Signature fields are copied only when DCCSIG is non-empty. DCCSIG is the
                        // same value that the re-import check above compares against.
                        String sAssinatura = dtDCC["DCCSIG"].ToString();
                        CmpDocumento.Assinatura = sAssinatura;
                        String sVersao = dtDCC["DCCSIV"].ToString();
                        CmpDocumento.VersaoAssinatura = sVersao;
                        String sCertificado = "240";
                        // The same fixed certificate value goes into both Certificado and DE_IL.
                        // RefDocOrig takes the raw DCCNDC text.
                        CmpDocumento.Certificado = sCertificado;
                        CmpDocumento.DE_IL = sCertificado;
                        String sRefNoDoc = dtDCC["DCCNDC"].ToString();
                        CmpDocumento.RefDocOrig = sRefNoDoc;
                    }

                    //se o documento atual for inferior ao maior que está na serie do Primavera então temos de fazer um update ao numerador para não existir repetição
                    //Solução falhava quando SaftRe-Import, porque a série de compras do utilizador 6 é sujeita a máscara e exigia que o documento estivesse associado ao mesmo utilizador (este utilizador não conseguia integrar o doc porque era manual)
                    if (PrimaveraApp.Base.Series.ProximoNumero("C", sTipoDoc, sSerie, false) != iNumero)
                    {
                        // Makes the series hand out iNumero next by setting the numerator to
                        // iNumero - 1 with the document date. For example, if the series would
                        // give 15 next and the incoming number is 12, the numerator is set to 11.
                        PrimaveraApp.Base.Series.ActualizaNumerador("C", sTipoDoc, sSerie, iNumero - 1, dDtDoc);
                    }
                }
                string sLote = "", sNumeroSerie = "";
                string sArmazemGuarda = "", sLocGuarda = "";
                //Preenche as linhas do documento
                String FilterDCT = "DCTEXR = '{0}' AND DCTTPD = '{1}' AND DCTSER = '{2}' AND DCTNDC = '{3}' AND DCTLIN = '{4}'";
                // Tracks the 1-based position of the most recently added document line. The source
                // line loop and the observation lines both advance it, and GetEdita relies on it.
                int iNumLinha = 0;
                DataRow[] drDCTs = null;
                // In edit mode every stored line is removed, so the lines in dtDCL fully replace
                // the previous ones.
                if (bIsEditMode)
                {
                    //Apaga todas as linhas do documento existente
                    CmpDocumento.Linhas.RemoveTodos();
                }
                CmpBE100.CmpBELinhaDocumentoCompra LinhaDoc;
                BasBE100.BasBENumeroSerie NumSerie = null;
                // Module code stamped on every serial number created below.
                String sModulo = "C"; //{C|V|G} Consoante o modulo do documento
                BasBE100.BasBENumerosSerie NumerosSerie = null;
                BasBE100.BasBEArtigo artigo = null;
                // Lines are added in dtDCL order, and that order fixes their positions in the
                // document.
                foreach (DataRow drDCL in dtDCL)
                {
                    drDCT = null;
                    //colocado aqui para fazer reset ao lote que vem da linha de documento anterior
                    sLote = "";
                    sNumeroSerie = "";
                    NumerosSerie = null;
                    string sArtigo = drDCL["DCLART"].ToString();
                    // The item is loaded to check that it exists and to read TrataNumerosSerie. A
                    // missing item aborts the whole document and rolls back.
                    artigo = PrimaveraApp.Base.Artigos.Edita(sArtigo);
                    //verificar antes de avançar para as outros ifs se o artigo 
                    //existe na base de dados e se não existir mete mensagem no log
                    if (artigo == null)
                    {
                        throw (new Exception("Código do artigo " + sArtigo + " não encontrado no Primavera"));
                    }

                    if (dtDCT != null)
                    {
                        // Detail rows are matched on the line's DCLEXR, DCLTPD, DCLSER, DCLNDC and
                        // DCLLIN values, each written into the quoted filter string.
                        drDCTs = dtDCT.Select(string.Format(FilterDCT, drDCL["DCLEXR"].ToString(), drDCL["DCLTPD"].ToString(), drDCL["DCLSER"].ToString(), drDCL["DCLNDC"].ToString(), drDCL["DCLLIN"].ToString()));
                        if (drDCTs != null && drDCTs.Count() > 0)
                        {

                            drDCT = drDCTs[0];
                            // When the item tracks serial numbers, every matching DCT row with a
                            // non-empty DCTNSR adds one serial number to a new collection.
                            // sNumeroSerie is then cleared, so the single-serial branch further
                            // down does not add a second one. In lot mode the first row's DCTLOT
                            // is the line's lot.
                            if (drDCT["DCTNSR"].ToString() != "" && artigo.TrataNumerosSerie == true)//se artigo tratar N.Serie
                            {
                                NumerosSerie = new BasBE100.BasBENumerosSerie();
                                foreach (DataRow row in drDCTs)
                                {
                                    sNumeroSerie = row["DCTNSR"].ToString();
                                    if (sNumeroSerie != "")
                                    {

                                        NumSerie = new BasBE100.BasBENumeroSerie();
                                        NumSerie.NumeroSerie = sNumeroSerie;
                                        NumSerie.Modulo = sModulo;
                                        NumerosSerie.Insere(NumSerie);
                                    }
                                }

                                sNumeroSerie = "";
                                // In serial-number mode the lot comes from the first detail row,
                                // and only when CFGLoteAsSerialNumber is "0".
                                if (cDatabase.pGetParValue("CFGLoteAsSerialNumber ") == "0")
                                    sLote = drDCT["DCTLOT"].ToString();
                            }
                            else if (drDCTs.Length == 1)
                            {
                                // Reached when exactly one detail row matches and the
                                // serial-number branch did not apply. That happens when the item
                                // does not track serial numbers or the first row has an empty
                                // DCTNSR.
                                drDCT = drDCTs[0];
                                // With "0", DCTLOT is the lot and DCTNSR is the serial number. With
                                // any other value, DCTLOT is the serial number and DCTOBS becomes
                                // the lot.
                                if (cDatabase.pGetParValue("CFGLoteAsSerialNumber ") == "0")
                                {
                                    sLote = drDCT["DCTLOT"].ToString();
                                    sNumeroSerie = drDCT["DCTNSR"].ToString();
                                }
                                else
                                {
                                    if (drDCT["DCTOBS"].ToString() != "" && drDCT["DCTOBS"].ToString() != null)
                                        sLote = drDCT["DCTOBS"].ToString();
                                    sNumeroSerie = drDCT["DCTLOT"].ToString();
                                }
                            }
                            else if (drDCTs.Length > 1)
                            {
                                // Several detail rows outside serial-number mode are rejected,
                                // because one line can hold only one lot.
                                throw (new Exception("Erro de configurações do MSS, deve ter configurado nas opções avançadas de documentos o parametro 'Um lote por linha' = Sim"));
                            }
                        }
                    }

                    // A lot is created only when CFGCriaLoteDoc is "1", CFGLoteAsSerialNumber is
                    // "0" and a detail row matched. sLote may still be empty at this point.
                    if (cDatabase.pGetParValue("CFGCriaLoteDoc") == "1" && cDatabase.pGetParValue("CFGLoteAsSerialNumber ") == "0" && drDCT != null)
                    {
                            try
                            {
                                DateTime dDtLoteFabrico;
                                if (drDCT["DCTDTL"].ToString() != "")
                                {
                                    // The manufacture date is DCTDTL when present, otherwise the
                                    // document date DCCDTA. The expiry date always comes from
                                    // DCTDVL.
                                    dDtLoteFabrico = cConversions.sysMSSDateToDateTime(drDCT["DCTDTL"].ToString());
                                }
                                else
                                {
                                    dDtLoteFabrico = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                                }

                                DateTime dDtLoteValidade = cConversions.sysMSSDateToDateTime(drDCT["DCTDVL"].ToString());
                                if (!PrimaveraApp.Inventario.ArtigosLotes.Existe(sArtigo, sLote))
                                {
                                    // Runs only when the item has no lot with this code. sLote is
                                    // passed by ref, so the lot code the ERP returns replaces it
                                    // and is used when the line is added. Warehouse and location
                                    // arguments are the empty strings set before the loop.
                                    PrimaveraApp.Base.Artigos.CriaLote(sArtigo, ref sLote, sLote, dDtLoteFabrico, dDtLoteValidade, sArmazemGuarda, sLocGuarda);
                                }
                            }
                            catch (Exception e)
                            {
                                // Rethrows with the same message, so the outer catch reports it
                                // and rolls back the whole document.
                                throw (new Exception(e.Message));
                            }
                    }
                    // Incremented before the line is added, so it equals the 1-based index of the
                    // new line. For the first source line it is 1.
                    iNumLinha = iNumLinha + 1;//A linha inicia-se a 0 e adiciona sempre o valor desta variavel para não dar erro
                    LinhaDoc = null;

                    // The default warehouse and location both take field 4 of the current
                    // salesman's USRACL list.
                    String sArmazem = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, cStrings.sMSSSEPACL);
                    String sLocalizacao = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, cStrings.sMSSSEPACL);
                    double dQuantidade = cConversions.sysStringToDouble(drDCL["DCLQT2"].ToString());
                    //Cria a linha no documento
                    if (drDocumento["DOCArmazem"].ToString() == "2")
                    {
                        // DOCArmazem picks the warehouse. With "2" the item's suggested warehouse
                        // and location are used. With "3" DCCARO is used, or DCCARD when DCCARO is
                        // empty, for both values, and only if one of them is set. With "4" both
                        // are empty. Any other value keeps the salesman default.
                        sArmazem = PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, "ArmazemSugestao");
                        sLocalizacao = PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, "LocalizacaoSugestao");
                    }
                    else if (drDocumento["DOCArmazem"].ToString() == "3" && (dtDCC["DCCARO"].ToString() != "" || dtDCC["DCCARD"].ToString() != ""))
                    {
                        if (dtDCC["DCCARO"].ToString() != "")
                        {
                            sArmazem = dtDCC["DCCARO"].ToString();
                            sLocalizacao = dtDCC["DCCARO"].ToString();
                        }
                        else
                        {
                            sArmazem = dtDCC["DCCARD"].ToString();
                            sLocalizacao = dtDCC["DCCARD"].ToString();
                        }
                    }
                    else if (drDocumento["DOCArmazem"].ToString() == "4")
                    {
                        sArmazem = "";
                        sLocalizacao = "";
                    }
                    double dPrecUnit = cConversions.sysStringToDouble(drDCL["DCLPRU"].ToString());
                    double dTaxaDesc = cConversions.sysStringToDouble(drDCL["DCLTDC"].ToString());
                    // dTaxaDesc and dDesconto both come from DCLTDC. The float copy is written to
                    // Desconto1 only on lines copied from an origin document.
                    float dDesconto = (float)cConversions.sysStringToDouble(drDCL["DCLTDC"].ToString()); //desconto na linha do documento
                    bool bBloqPrecUnit = false;
                    bool bBloqDscGlobal = false;
                    // Unit prices are treated as VAT-inclusive when DCLIVI is "S".
                    bool bIncluiValorIvaDoPrecoUnitario = drDCL["DCLIVI"].ToString() == "S";
                    string sFormula;
                    string sFieldExtraDocLin;
                    double dFldVariavelA = 0;
                    double dFldVariavelB = 0;
                    double dFldVariavelC = 0;
                    // An entry formula on the item turns on the quantity variables below. Without
                    // one, A, B and C stay 0 and the quantity stays DCLQT2.
                    sFormula = PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, "FormulaEntradas");
                    sFieldExtraDocLin = "";
                    if (sFormula != "")
                    {
                        // Each CFGFieldQtdVar setting is either a column name in the line table,
                        // whose value is read, or, when no such column exists, text that is itself
                        // converted to a number.
                        sFieldExtraDocLin = cDatabase.pGetParValue("CFGFieldQtdVarA");
                        if (sFieldExtraDocLin != "")
                        {
                            if (drDCL.Table.Columns.IndexOf(sFieldExtraDocLin) >= 0)
                            {
                                dFldVariavelA = cConversions.sysStringToDouble(drDCL[sFieldExtraDocLin].ToString());
                            }
                            else
                            {
                                dFldVariavelA = cConversions.sysStringToDouble(sFieldExtraDocLin);
                            }
                        }

                        sFieldExtraDocLin = cDatabase.pGetParValue("CFGFieldQtdVarB");
                        if (sFieldExtraDocLin != "")
                        {
                            if (drDCL.Table.Columns.IndexOf(sFieldExtraDocLin) >= 0)
                            {
                                dFldVariavelB = cConversions.sysStringToDouble(drDCL[sFieldExtraDocLin].ToString());
                            }
                            else
                            {
                                dFldVariavelB = cConversions.sysStringToDouble(sFieldExtraDocLin);
                            }
                        }

                        sFieldExtraDocLin = cDatabase.pGetParValue("CFGFieldQtdVarC");
                        if (sFieldExtraDocLin != "")
                        {
                            if (drDCL.Table.Columns.IndexOf(sFieldExtraDocLin) >= 0)
                            {
                                dFldVariavelC = cConversions.sysStringToDouble(drDCL[sFieldExtraDocLin].ToString());
                            }
                            else
                            {
                                dFldVariavelC = cConversions.sysStringToDouble(sFieldExtraDocLin);
                            }
                        }

                        // CFGFieldQuantidade follows the same column-or-value rule and replaces
                        // the DCLQT2 quantity for formula items.
                        sFieldExtraDocLin = cDatabase.pGetParValue("CFGFieldQuantidade");
                        if (sFieldExtraDocLin != "")
                        {
                            if (drDCL.Table.Columns.IndexOf(sFieldExtraDocLin) >= 0)
                            {
                                dQuantidade = cConversions.sysStringToDouble(drDCL[sFieldExtraDocLin].ToString());
                            }
                            else
                            {
                                dQuantidade = cConversions.sysStringToDouble(sFieldExtraDocLin);
                            }
                        }
                    }

                    if (drDCL["DCLTCL"].ToString() != "Q" && drDCL["DCLTCL"].ToString() != "P" && drDCL["DCLUN2"].ToString() != "" && (drDCL["DCLUND"].ToString() != drDCL["DCLUN2"].ToString()))
                    {
                        // The price is converted to the DCLUN2 unit only when DCLTCL is neither
                        // "Q" nor "P" and DCLUN2 is set and differs from DCLUND.
                        dPrecUnit = PrimaveraApp.Base.Artigos.ConvertePrecoParaUnidade(sArtigo, drDCL["DCLUN2"].ToString(), dPrecUnit, true, 0, 1.0);
                    }


                    //para verificar se o campo está preenchido
                    if (drDCL["DCLOTP"].ToString() != "")
                    {
                        // A line that names an origin document is copied from that document's line
                        // with dQuantidade. The origin is looked up in the same branch, and only
                        // if it exists. That call takes no lot or discount, so bBloqDscGlobal
                        // marks that both must be set on the line afterwards.
                        String sTipoDocOrigem = drDCL["DCLOTP"].ToString();
                        String sSerieOrigem = drDCL["DCLOSR"].ToString();
                        int iNumOrigem;
                        // TryParse leaves 0 when DCLOND or DCLOLN is not a valid integer.
                        int.TryParse(drDCL["DCLOND"].ToString(), out iNumOrigem);
                        int iNumLinhaOrigem;
                        int.TryParse(drDCL["DCLOLN"].ToString(), out iNumLinhaOrigem);

                        if (PrimaveraApp.Compras.Documentos.Existe(sFilial, sTipoDocOrigem, sSerieOrigem, iNumOrigem))
                        {
                            PrimaveraApp.Compras.Documentos.AdicionaLinhaTransformada(CmpDocumento, sTipoDocOrigem, iNumOrigem, iNumLinhaOrigem, ref sFilial, ref sSerieOrigem, dQuantidade);
                            bBloqDscGlobal = true;
                        }

                        else
                        {
                            //caso o documento de origem não exista então o documento actual é integrado normalmente
                            PrimaveraApp.Compras.Documentos.AdicionaLinha(CmpDocumento, sArtigo, ref dQuantidade, ref sArmazem, ref sLocalizacao, dPrecUnit, dTaxaDesc, sLote, dFldVariavelA, dFldVariavelB, dFldVariavelC, 0, 0, 0, 0, bBloqPrecUnit, bIncluiValorIvaDoPrecoUnitario);
                        }
                    }
                    else
                    {
                        // Regular lines receive quantity, warehouse, location, price, first
                        // discount, lot and formula variables through this one call. Quantity,
                        // warehouse and location are passed by ref.
                        PrimaveraApp.Compras.Documentos.AdicionaLinha(CmpDocumento, sArtigo, ref dQuantidade, ref sArmazem, ref sLocalizacao, dPrecUnit, dTaxaDesc, sLote, dFldVariavelA, dFldVariavelB, dFldVariavelC, 0, 0, 0, 0, bBloqPrecUnit, bIncluiValorIvaDoPrecoUnitario);
                    }

                    // The line just added sits at position iNumLinha: iNumLinha goes up by one per
                    // source line and per observation line added further down.
                    LinhaDoc = CmpDocumento.Linhas.GetEdita(iNumLinha);

                    // The conversion factor starts at 1 and is recalculated below only when the
                    // units differ.
                    LinhaDoc.FactorConv = 1;
                    if (LinhaDoc.Armazem != sArmazem)
                    {
                        // When the ERP chose another warehouse, the chosen one is forced back, and
                        // location is set to the warehouse code as well.
                        LinhaDoc.Armazem = sArmazem;
                        LinhaDoc.Localizacao = sArmazem;

                    }

                    //quando os aritogos são do tipo pesado os valores dos descontos não podem ser alterados acima de uma dada altura.
                    //então altera-se apenas depois dos artigos estarem definidos todos

                    if (sFormula != "")//so se houver formula de entrada é que é acrescentada a qtd no documento
                    {
                        // QuantFormula is set only for items with an entry formula, using the
                        // possibly overridden quantity.
                        LinhaDoc.QuantFormula = dQuantidade;
                    }

                    if (bBloqDscGlobal)
                    {
                        if (sLote != "")
                        {
                            LinhaDoc.Lote = sLote;
                        }
                        LinhaDoc.Desconto1 = dDesconto;
                    }

                    float dTaxaIva = (float)cConversions.sysStringToDouble(drDCL["DCLTXI"].ToString());
                    // The VAT rate and code always come from the source line (DCLTXI, DCLIVA),
                    // whatever the ERP filled in.
                    LinhaDoc.TaxaIva = dTaxaIva;
                    String sCodIva = drDCL["DCLIVA"].ToString();
                    LinhaDoc.CodIva = sCodIva;


                    // NumerosSerie is reset for every line, so a line gets only its own serial
                    // numbers.
                    if (NumerosSerie != null && NumerosSerie.NumItens > 0)
                    {
                        LinhaDoc.NumerosSerie = NumerosSerie;
                    }
                    else if (sNumeroSerie != "")
                    {
                        // Handles the single-detail-row case, where one serial number is wrapped
                        // in a new collection.
                        NumSerie = new BasBE100.BasBENumeroSerie();
                        NumSerie.NumeroSerie = sNumeroSerie;
                        NumSerie.Modulo = sModulo;

                        NumerosSerie = new BasBE100.BasBENumerosSerie();
                        NumerosSerie.Insere(NumSerie);
                        LinhaDoc.NumerosSerie = NumerosSerie;

                    }


                    //unidade convertida no MSS com CLFUM = '3', para calcular totais certos no documento
                    string sUnidadeActual = LinhaDoc.Unidade;
                    if (drDCL["DCLUN2"].ToString() != "")
                    {
                        // Unit handling applies only when DCLUN2 is set. The unit is changed when
                        // CFGIntegraPelaUnidadeBase is "1", DCLUND differs from DCLUN2, or the
                        // line's current unit differs from DCLUN2.
                        if (cDatabase.pGetParValue("CFGIntegraPelaUnidadeBase") == "1" || drDCL["DCLUND"].ToString() != drDCL["DCLUN2"].ToString() || sUnidadeActual != drDCL["DCLUN2"].ToString()) 
                        {

                            LinhaDoc.Unidade = drDCL["DCLUN2"].ToString();
                            if (cDatabase.pGetParValue("CFGIntegraPelaUnidadeBase") == "1")
                            {
                                string sAtributo = "UnidadeBase";
                                string sUnidadeBase = PrimaveraApp.Base.Artigos.DaValorAtributo(sArtigo, sAtributo);
                                sAtributo = "FactorConversao";
                                //converter preço unitário e quantidade outra vez para a unidadebase(caso a unidade documento seja diferente da unidade base)
                                if (sUnidadeBase != drDCL["DCLUN2"].ToString())
                                {
                                    // Re-expresses the line in the item's base unit. The factor
                                    // comes from the item's own unit table, falling back to the
                                    // generic conversion table when that gives 0. For example, 3
                                    // boxes with a factor of 12 become a quantity of 36.
                                    LinhaDoc.Unidade = sUnidadeBase;
                            
                                    double dFactorConversao = (double)PrimaveraApp.Base.ArtigosUnidades.DaValorAtributo(sArtigo, drDCL["DCLUN2"].ToString(), sUnidadeBase, sAtributo);
                                    if (dFactorConversao == 0)
                                    {
                                        //caso não esteja preenchido o fator de converão, procuro nas unidades de conversao genericas.
                                        dFactorConversao = (double)PrimaveraApp.Base.UnidadesConversao.DaValorAtributo(drDCL["DCLUN2"].ToString(), sUnidadeBase, sAtributo);
                                    }
                                    LinhaDoc.FactorConv = dFactorConversao;
                                    LinhaDoc.Quantidade = dQuantidade*dFactorConversao;
                                    LinhaDoc.PrecUnit = PrimaveraApp.Base.Artigos.ConvertePrecoParaUnidadeBase(sArtigo, drDCL["DCLUN2"].ToString(), dPrecUnit, true, 0, 1.0);
                                }
                            }
                            else
                            {
                                // Without base-unit integration the factor is DCLQTD divided by
                                // DCLQT2. For example, 24 units recorded as 2 boxes give 12.
                                LinhaDoc.FactorConv = (cConversions.sysStringToDouble(drDCL["DCLQTD"].ToString())) / (cConversions.sysStringToDouble(drDCL["DCLQT2"].ToString()));
                            }
                        }
                    }

                    float dDesconto2 = (float)cConversions.sysStringToDouble(drDCL["DCLTD2"].ToString());
                    float dDesconto3 = (float)cConversions.sysStringToDouble(drDCL["DCLTD3"].ToString());

                    // The second and third discounts are set on every line, while the first
                    // discount is set here only for transformed lines.
                    LinhaDoc.Desconto2 = dDesconto2;
                    LinhaDoc.Desconto3 = dDesconto3;


                    // The delivery date is the line's DCLDTE when set and different from the
                    // header's DCCDTE. Otherwise it is DCCDTE when set. Otherwise the ERP value is
                    // left unchanged.
                    if (drDCL["DCLDTE"].ToString() != "" && (dtDCC["DCCDTE"].ToString() != drDCL["DCLDTE"].ToString()))
                    {
                        LinhaDoc.DataEntrega = cConversions.sysMSSDateToDateTime(drDCL["DCLDTE"].ToString());
                    }
                    else if (dtDCC["DCCDTE"].ToString() != "")
                    {
                        LinhaDoc.DataEntrega = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTE"].ToString());
                    }


                    int iNumLinhaDocCMP = CmpDocumento.Linhas.NumItens;
                    if (drDCL["DCLACP"].ToString() == "A")
                    {
                        while (iNumLinhaDocCMP > iNumLinha)
                        {
                            CmpDocumento.Linhas.Remove(iNumLinhaDocCMP);//remove uma linha para ficar igual à linha anterior
                            iNumLinhaDocCMP = CmpDocumento.Linhas.NumItens;
                        }
                    }
                    DataTable dt;
                    // Looks in the DCL field map for the entry with FMNSQL 11 and FMFldRowId 15.
                    // When no row is found, sCampoObs is empty. This query runs once per source
                    // line.
                    dt = cDatabase.BO_RunQryWithResult("select FMDefValue from BOERPFieldMaps where FMTableID = 'DCL' and FMNSQL = 11 and FMFldRowId = 15", out sMsg);
                    if (dt.Rows.Count == 0)
                        sCampoObs = "";
                    else
                        sCampoObs = dt.Rows[0][0].ToString();

                    //imprime as linhas extras com a observação da linha

                    if (sCampoObs == "" || sCampoObs == null)
                    {
                        // Observation lines are added only when no field map entry exists and
                        // DCLOBS is non-empty. iNumLinha is advanced first so that the next source
                        // line's GetEdita index stays correct.
                        if (drDCL["DCLOBS"].ToString() != "")
                        {
                            BasBE100.BasBETiposGcp.compTipoLinhaEspecial opcao = BasBE100.BasBETiposGcp.compTipoLinhaEspecial.teObservacoes1;
                            iNumLinha++;
                            PrimaveraApp.Compras.Documentos.AdicionaLinhaEspecial(CmpDocumento, opcao, 0, drDCL["DCLOBS"].ToString());
                        }
                    }

                    //Leva o armazem de origem à ultima linha do documento
                    if (cStrings.sysExtractString(drDCL["DCLACL"].ToString(), 15, cStrings.sMSSSEPACL) == "F")
                    {
                        // When DCLACL field 15 is "F", every line whose item equals field 16 gets
                        // this line's warehouse and location. The scan covers earlier lines too.
                        int iTotalCMP = CmpDocumento.Linhas.NumItens;
                        for (int i = 1; i <= iTotalCMP; i++)
                        {
                            LinhaDoc = CmpDocumento.Linhas.GetEdita(i);

                            if (LinhaDoc.Artigo == cStrings.sysExtractString(drDCL["DCLACL"].ToString(), 16, cStrings.sMSSSEPACL))
                            {
                                LinhaDoc.Armazem = sArmazem;
                                LinhaDoc.Localizacao = sLocalizacao;
                            }
                        }
                    }
                }

                //Actualiza os campos de utzilizador num objecto do tipo documento
                PrimaveraApp.Compras.Documentos.Actualiza(CmpDocumento);
                //actualiza a info do documento para o actualizar os campos dependentes da linha
                CmpDocumento = PrimaveraApp.Compras.Documentos.Edita(sFilial, sTipoDoc, sSerie, iNumero);
                // The document is saved, reloaded from the ERP and only then given its user
                // fields. A helper that returns false with an empty sMsg does not count as an
                // error.
                if (!PreencheCamposUtilizadorCMPCab(ref CmpDocumento, dtDCC, "DCC", srv_database, sMSSProductVersion, out sMsg) && sMsg != "")
                {
                    throw (new Exception(sMsg));
                }
                if (!PreencheCamposUtilizadorCMPLin(ref CmpDocumento, dtDCL, "DCL", srv_database, sMSSProductVersion, out sMsg) && sMsg != "")
                {
                    throw (new Exception(sMsg));
                }


                // This second save stores the user fields filled in on the reloaded document.
                PrimaveraApp.Compras.Documentos.Actualiza(CmpDocumento);

                //mais uma validação de cancelados
                if (dtDCC["DCCANU"].ToString() == "S")
                {
                    // Documents marked DCCANU "S" that did not take the early return are saved
                    // first and cancelled here, inside the same transaction.
                    PrimaveraApp.Compras.Documentos.AnulaDocumento(sFilial, sTipoDoc, sSerie, iNumero, dtDCC["DCCMTA"].ToString());
                }

                // Commits all changes. The flag is cleared so that later failures do not roll
                // back.
                PrimaveraApp.TerminaTransaccao();
                bTransactionOpened = false;
                sMsg = "";

                //Imprime o Documento
                if (drDocumento["DOCImprime"].ToString() == "1")
                {
                    // Printing happens after the commit. If it throws, sMsg is set and the method
                    // returns false, but the committed document stays.
                    PrimaveraApp.Compras.Documentos.ImprimeDocumento(sTipoDoc, sSerie, iNumero, sFilial);
                }
            }
            catch (Exception e)
            {
                sMsg = e.Message;
                // Rolls back only when a transaction is still open, so a failure after the commit
                // causes no rollback.
                if (bTransactionOpened) PrimaveraApp.DesfazTransaccao();
                bTransactionOpened = false;
            }
            return (sMsg == "");
        }
    }
}
