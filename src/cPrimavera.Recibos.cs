/*
 * Posts one receipt into the ERP's current-account module and reports the result as a bool plus a
 * message. The receipt comes as a header DataRow, its line rows and its payment rows. The document
 * type's TipoDocumento attribute picks the path: "3" and "6" build a liquidation whose lines
 * settle existing pendentes, "6" also adds one generated título, and "5" builds a transfer of
 * those pendentes to another account and state. Each path runs inside one ERP transaction, which
 * is ended at the close of the path or undone in the catch block. Once a document is saved, the
 * CFGLancaTesouraria parameter and the type's LigaBNC attribute decide whether pDocTesouraria or
 * pDocTesourariaTrans also runs, and any message from either fails the whole call.
 */
using System;
using System.Data;
using System.Linq;
using SQLiteUtils;
using MSSDatabase;
using MSSDUtils;
using ErpBS100;
using StdBE100;

namespace SolsaVio
{
    public partial class cPrimavera
    {
        #region Recibos (MST) - PagamentosRecebimentos

        /// <summary>
        /// dtRCC is the header row, dtRCL the rows settled by the receipt, and dtRCP the payment
        /// rows, which are read only for the due date of a category "6" título. drCurrentSalesman
        /// supplies the USRContaOutros and USRContaCheque columns for that título. The return value
        /// is derived solely from sMsg at the end: true exactly when sMsg is empty. Every
        /// exception, including parse failures, is turned into sMsg.
        /// </summary>
        public static bool pRecibo(DataRow dtRCC, DataRow[] dtRCL, DataRow[] dtRCP, DataRow drCurrentSalesman, cSQLiteDatabase srv_database, string sMSSProductVersion, out string sMsg)
        {
            // sMsg must be assigned before any path can exit because it is an out parameter. The
            // final return compares it with "", so it has to start empty.
            sMsg = "";

            string sTipoEntidade = "C";
            // The current branch and the company's base currency are used for every header, line
            // and título built below. Source rows carry no currency of their own.
            string sFilial = PrimaveraApp.Base.Filiais.CodigoFilial;
            string sMoeda = PrimaveraApp.Contexto.MoedaBase;

            string sErro = string.Empty;

            bool bLiquidacao = false;
            bool bLiquidacaoPerda = false;
            bool bLiquidacaoCaixa = false;
            // This flag is set only after IniciaTransaccao has run. The catch block uses it so
            // that DesfazTransaccao is called only for a transaction that was actually opened, and
            // not when the DCC check fails first.
            bool bEmTransaccao = false;
            double dPendenteAliquidar_rounded = 0;
            // This is the running pool of RCCVLD that the liquidation loop hands out line by line
            // as each line's discount. It is reduced per line, and the last line receives whatever
            // remains.
            double dPendenteAliquidar = MSSDUtils.cConversions.sysStringToDouble(dtRCC["RCCVLD"].ToString());

            int iNumLinha = 1;

            
            CctBE100.CctBEDocumentoLiq oDocumentoLiquidar = null;
            CctBE100.CctBEDocumentoTransf oDocumentoTransf;
            CctBE100.CctBETitulo oTitulo = null;
            CctBE100.CctBETitulos oTitulos = null;

            try
            {
                // The check runs before the transaction starts. A header taken from the DCC table
                // is therefore rejected without any ERP work.
                if (dtRCC.Table.TableName == "DCC") throw new Exception("Erro de conferência de categoria de documento. Existem documentos configurados com categoria de Recibo");

                //iniciar transação para garantir que todos os objetos são iniciados para a mesma instância
                PrimaveraApp.IniciaTransaccao();
                bEmTransaccao = true;

                string sTipoDoc = dtRCC["RCCTPD"].ToString();
                DateTime dDataDoc = MSSDUtils.cConversions.sysMSSDateToDateTime(dtRCC["RCCDTA"].ToString());
                string sEntidade = dtRCC["RCCCLI"].ToString();
                string sSerieDoc = dtRCC["RCCSER"].ToString();
                // int.Parse throws on an empty or non-numeric RCCNDC. Because the transaction is
                // already open, the catch block rolls it back and returns the parse message.
                int iNumDoc = int.Parse(dtRCC["RCCNDC"].ToString());
                string sNumInterno = iNumDoc.ToString();
                double dValorLiquidarConvertidoEuros = MSSDUtils.cConversions.sysStringToDouble(dtRCC["RCCVLR"].ToString());
                double dDocPrimaveraAliquidar = MSSDUtils.cConversions.sysStringToDouble(dtRCC["RCCVLD"].ToString());
                string sTipoConta = "C";
                double dCambio = 1;

                // The header type must exist in the current-account table. Its attributes
                // (TipoDocumento, LigaBNC, TipoConta, Estado) are read below, and those reads
                // depend on the type being present.
                if (!PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.Existe(sTipoDoc)) throw new Exception("O tipo de documento configurado não existe no ERP");

                // The value read here selects the branch further down. "3" or "6" produces a
                // liquidation, "5" produces a transfer, and any other value throws "Tipo de
                // Documento de Conta-Corrente inválido".
                string sTipoCat = PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.DaValorAtributo(sTipoDoc, "TipoDocumento").ToString();

                bool Liga = (bool)PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.DaValorAtributo(sTipoDoc, "LigaBNC");

                #region Recibo Normal

                if (sTipoCat == "3" || sTipoCat == "6")
                {
                    // When RCCANU is "S", the entire build is skipped. The transaction is still
                    // ended and sMsg cleared, so an annulled receipt returns true without writing
                    // a document.
                    if (dtRCC["RCCANU"].ToString() != "S")
                    {
                        //1º Verificar se o recibo existe
                        if (PrimaveraApp.PagamentosRecebimentos.Liquidacoes.Existe(sFilial, sTipoDoc, sSerieDoc, iNumDoc))
                        {
                            // The duplicate check uses the same branch, type, series and number
                            // that the new liquidation gets. An existing one aborts the call and
                            // rolls back.
                            throw new Exception("O documento já existe.");
                        }

                        //2º Criar o objecto da liquidação, o seu cabeçalho
                        oDocumentoLiquidar = new CctBE100.CctBEDocumentoLiq();

                        oDocumentoLiquidar.Tipodoc = sTipoDoc;
                        oDocumentoLiquidar.TipoEntidade = sTipoEntidade;
                        oDocumentoLiquidar.Entidade = sEntidade;
                        oDocumentoLiquidar.Serie = sSerieDoc;
                        oDocumentoLiquidar.Moeda = sMoeda;
                        oDocumentoLiquidar.Filial = sFilial;
                        oDocumentoLiquidar.TipoConta = sTipoConta;
                        // PreencheDadosRelacionados runs after the key fields (type, entity,
                        // series, currency, branch, account) are set, so it works from them. Dates
                        // and number are assigned afterwards.
                        PrimaveraApp.PagamentosRecebimentos.Liquidacoes.PreencheDadosRelacionados(oDocumentoLiquidar);


                        oDocumentoLiquidar.DataDoc = dDataDoc;
                        oDocumentoLiquidar.NumDoc = sNumInterno;

                        oDocumentoLiquidar.DataIntroducao = dDataDoc;
                        oDocumentoLiquidar.DataUltimaActualizacao = dDataDoc;

                        StdBE100.StdBECampos oCamposUtilCab = new StdBE100.StdBECampos();
                        StdBE100.StdBECampos oCamposUtilCabSource = oDocumentoLiquidar.CamposUtil;

                        // User fields are gathered into a fresh collection. That collection
                        // replaces the document's CamposUtil only if the call returns true and at
                        // least one field was added. Any message left in sMsg aborts the call,
                        // even if it returned true.
                        if (PreencheCamposUtilizador(dtRCC, ref oCamposUtilCab, ref oCamposUtilCabSource, oDocumentoLiquidar, oDocumentoLiquidar.GetType().GetProperties(), "RCC", srv_database, sMSSProductVersion, out sMsg))
                        {
                            if (oCamposUtilCab.NumItens > 0) oDocumentoLiquidar.CamposUtil = oCamposUtilCab;
                        }
                        if (sMsg != "") throw new Exception(sMsg);


                        //3.1º Verificar se tem retenção e guardar o id das linhas
                        bool bHasRetencao = false;
                        StdBE100.StdBECampos oCamposUtilLin;
                        // This pre-scan only sets bHasRetencao. If any line has a non-zero first
                        // RCLACL field, every line takes its discount from that field instead of
                        // from the RCCTXD percentage, including lines whose field is zero (they
                        // get no discount).
                        foreach (DataRow drRCL in dtRCL)
                        {
                            //retencao
                            if (MSSDUtils.cConversions.sysStringToDouble(MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 1, MSSDUtils.cStrings.sMSSSEPACL)) != 0)
                            {
                                bHasRetencao = true;
                                break;
                            }
                        }

                        //3º Criar as linhas da liquidação, os pendentes em dívida
                        foreach (DataRow drRCL in dtRCL)
                        {
                            string sTipoDOCL = drRCL["RCLDOT"].ToString();
                            string sModuloDOCL = String.Empty;
                            // Sales document types take precedence. A type that exists in both
                            // tables is treated as module "V", and a type found in neither aborts
                            // with an error.
                            if (PrimaveraApp.Vendas.TabVendas.Existe(sTipoDOCL))
                            {
                                sModuloDOCL = "V";
                            }
                            else if (PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.Existe(sTipoDOCL))
                            {
                                sModuloDOCL = "M";
                            }
                            else
                            {
                                throw new Exception(string.Format("O documento [{0}] não existe.", sTipoDOCL));
                            }


                            string sSerieDOL = drRCL["RCLDOS"].ToString();
                            int iNumDOL = int.Parse(drRCL["RCLDON"].ToString());

                            //nº da prestação
                            short iNumPrestacao = 1;
                            //transferencia
                            string sEstado = "PEN";
                            short iNumTransferencia = 0;

                            CctBE100.CctBEPendente oPendente = null;


                            //edita o pendente de recebimento - verifica se é Pendente ou transferencia

                            if (MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 5, MSSDUtils.cStrings.sMSSSEPACL).IndexOf(";") == -1)
                            {
                                oPendente = PrimaveraApp.PagamentosRecebimentos.Pendentes.Edita(sFilial, sModuloDOCL, sTipoDOCL, sSerieDOL, iNumDOL, 1, 0);
                                if (oPendente == null)
                                {
                                    throw new Exception(string.Format("O Pendente {0} {1}/{2} Módulo={3} Filial={4} não existe no ERP!", sTipoDOCL, sSerieDOL, iNumDOL, sModuloDOCL, sFilial));
                                }
                            }
                            else
                            {
                                string sIDHistorico = MSSDUtils.cStrings.sysExtractString(MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 5, MSSDUtils.cStrings.sMSSSEPACL), 2, ";");
                                string sEstadoPend = MSSDUtils.cStrings.sysExtractString(MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 5, MSSDUtils.cStrings.sMSSSEPACL), 3, ";");
                                oPendente = PrimaveraApp.PagamentosRecebimentos.Pendentes.EditaPendenteEstadoID(sIDHistorico, sEstadoPend);
                                if (oPendente == null)
                                {
                                    throw new Exception(string.Format("O Pendente com o idhistorico={0} e estado={1} não existe no ERP!", sIDHistorico, sEstadoPend));
                                }
                            }

                            // State, transfer number and installment are taken from the pendente
                            // that was found. This overrides the PEN/0/1 defaults, so
                            // AdicionaLinha targets that exact installment or transfer.
                            sEstado = oPendente.Estado;
                            iNumTransferencia = (short)oPendente.NumTransferencia;
                            iNumPrestacao = (short)oPendente.NumPrestacao;

                            double dValorLiquidar = MSSDUtils.cConversions.sysStringToDouble(drRCL["RCLVLR"].ToString());
                            double dValorDescontar = 0;

                            string sTipoContaDocOrig = oPendente.TipoConta;
                            //Faz isto para justificar o porquê de sempre escrever "TipoConta":""
                            if (sTipoContaDocOrig == "") sTipoContaDocOrig = "CCC";

                            // The origin branch also comes from field 5 of RCLACL. If it has no
                            // ";", the whole field is the branch. Otherwise the branch is part 1.
                            // If the result is empty, the current branch is used.
                            string sFilialDocOrig = "";
                            if (MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 5, MSSDUtils.cStrings.sMSSSEPACL).IndexOf(";") == -1)
                            {
                                sFilialDocOrig = MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 5, MSSDUtils.cStrings.sMSSSEPACL);
                            }
                            else
                            {
                                sFilialDocOrig = MSSDUtils.cStrings.sysExtractString(MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 5, MSSDUtils.cStrings.sMSSSEPACL), 1, ";");
                            }

                            if (sFilialDocOrig == "") sFilialDocOrig = sFilial;

                            //verifica se se trata do ultimo pendente para fazer o acerto
                            dPendenteAliquidar_rounded = 0;
                            // A discount is worked out only when RCCTXD or RCCVLD is positive.
                            // Otherwise every line gets zero and pays its full RCLVLR.
                            if (MSSDUtils.cConversions.sysStringToDouble(dtRCC["RCCTXD"].ToString()) > 0 || MSSDUtils.cConversions.sysStringToDouble(dtRCC["RCCVLD"].ToString()) > 0)
                            {
                                if (bHasRetencao)
                                {
                                    if (MSSDUtils.cConversions.sysStringToDouble(MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 1, MSSDUtils.cStrings.sMSSSEPACL)) != 0)
                                    {
                                        // In the retention case, the line's own first RCLACL field
                                        // is the discount, with its sign flipped to negative when
                                        // the line value is negative. It is also subtracted from
                                        // the pool, but the last line gets no remainder adjustment
                                        // here.
                                        dPendenteAliquidar_rounded = MSSDUtils.cConversions.sysStringToDouble(MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 1, MSSDUtils.cStrings.sMSSSEPACL));
                                        if (dPendenteAliquidar_rounded > 0 && dValorLiquidar < 0) dPendenteAliquidar_rounded *= -1;
                                        dPendenteAliquidar -= dPendenteAliquidar_rounded;
                                    }
                                }
                                else
                                {
                                    dPendenteAliquidar_rounded = Math.Round(MSSDUtils.cConversions.sysStringToDouble(drRCL["RCLVLR"].ToString()) * (MSSDUtils.cConversions.sysStringToDouble(dtRCC["RCCTXD"].ToString()) / 100), 2);
                                    // iNumLinha counts rows as they are processed. Only the row at
                                    // position dtRCL.Count() takes the remainder, so with a single
                                    // line that line receives all of RCCVLD.
                                    if (iNumLinha < dtRCL.Count())
                                    {
                                        // Both branches reduce the pool by the discount's absolute
                                        // value. Example: RCLVLR -50 at 2% gives -1, and the pool
                                        // drops by 1. Credit lines therefore consume the pool the
                                        // same way as debit lines.
                                        if (dPendenteAliquidar_rounded < 0)
                                        {
                                            dPendenteAliquidar = dPendenteAliquidar - ((-1) * dPendenteAliquidar_rounded);
                                        }
                                        else
                                        {
                                            dPendenteAliquidar -= dPendenteAliquidar_rounded;
                                        }

                                        if (dPendenteAliquidar_rounded > 0 && dValorLiquidar < 0) dPendenteAliquidar_rounded *= -1;
                                    }
                                    else
                                    {
                                        // The remainder takes the sign of the last line. For
                                        // example, a pool of 2.01 with a negative line value
                                        // becomes -2.01 before it is used as the discount.
                                        if (dPendenteAliquidar > 0 && dValorLiquidar < 0) dPendenteAliquidar *= -1;
                                        dPendenteAliquidar_rounded = dPendenteAliquidar;
                                    }
                                }
                            }
                            else
                            {
                                dPendenteAliquidar_rounded = 0;
                            }

                            // The discount comes off the amount settled. Example: 100 with
                            // discount 2 passes 98 as the value and 2 as the discount. For -50
                            // with -1, it passes -49 and -1.
                            dValorLiquidar = dValorLiquidar - dPendenteAliquidar_rounded;

                            // Both amounts are passed by ref, so the ERP call can change them. The
                            // discount variable is reset at the top of the next iteration, so a
                            // changed value does not carry over.
                            PrimaveraApp.PagamentosRecebimentos.Liquidacoes.AdicionaLinha(oDocumentoLiquidar, sFilialDocOrig, sModuloDOCL, sTipoDOCL, sSerieDOL, iNumDOL, iNumPrestacao, sEstado, iNumTransferencia, ref dValorLiquidar, ref dPendenteAliquidar_rounded, dValorDescontar);

                            // The line just added is fetched as the item at index NumItens, which
                            // assumes AdicionaLinha appended it at the end. Its TipoConta is then
                            // set to the pendente's account, or "CCC" when that is empty.
                            int iRow = oDocumentoLiquidar.LinhasLiquidacao.NumItens;
                            CctBE100.CctBELinhaLiq oLinhaAlterar = oDocumentoLiquidar.LinhasLiquidacao.GetEdita(iRow);
                            oLinhaAlterar.TipoConta = sTipoContaDocOrig;

                            oCamposUtilLin = new StdBE100.StdBECampos();
                            StdBE100.StdBECampos oCamposUtilLinSource = oLinhaAlterar.CamposUtil;

                            // Line user fields follow the same rule as the header: they replace
                            // the line's CamposUtil only when filled, and any message aborts the
                            // whole receipt.
                            if (PreencheCamposUtilizador(drRCL, ref oCamposUtilLin, ref oCamposUtilLinSource, oLinhaAlterar, oLinhaAlterar.GetType().GetProperties(), "RCL", srv_database, sMSSProductVersion, out sMsg))
                            {
                                if (oCamposUtilLin.NumItens > 0) oLinhaAlterar.CamposUtil = oCamposUtilLin;
                            }
                            if (sMsg != "") throw new Exception(sMsg);


                            iNumLinha++;
                        }

                        //4º Criar os títulos a gerar
                        if (sTipoCat == "6")
                        {
                            // Today's date is the due date unless a payment row below supplies
                            // one.
                            DateTime dDataVencimento =  DateTime.Today ;
                            oTitulos = new CctBE100.CctBETitulos();
                            oTitulo = new CctBE100.CctBETitulo();

                            oTitulo.DataDoc = dDataDoc;
                            oTitulo.Entidade = sEntidade;
                            oTitulo.TipoEntidade = sTipoEntidade;

                            // Estado comes from the receipt type's attributes. The título's own
                            // Tipodoc comes from the salesman row's USRContaOutros, and its
                            // TipoLancamento is read from that type's series entry for the
                            // receipt's series.
                            string sEstado = PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.DaValorAtributo(sTipoDoc, "Estado").ToString();
                            oTitulo.Estado = sEstado;
                            oTitulo.Moeda = sMoeda;
                            oTitulo.Serie = sSerieDoc;
                            string sTipodoc = PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.DaValorAtributo(sTipoDoc, "TipoConta").ToString();
                            string sTipodocSel = drCurrentSalesman["USRContaOutros"].ToString();
                            oTitulo.Tipodoc = sTipodocSel;
                            string sTipoLancamento = PrimaveraApp.Base.Series.DaValorAtributo("M", sTipodocSel, sSerieDoc, "TipoLancamento");
                            oTitulo.TipoLancamento = sTipoLancamento;

                            oTitulo.TipoConta = sTipodoc;
                            PrimaveraApp.PagamentosRecebimentos.Titulos.PreencheDadosRelacionados(oTitulo);
                            // TipoConta and Estado are assigned again after
                            // PreencheDadosRelacionados. This keeps the configured values whatever
                            // that call filled in.
                            oTitulo.TipoConta = sTipodoc;
                            oTitulo.Estado = sEstado;
                            string ContaBancaria = drCurrentSalesman["USRContaCheque"].ToString();
                            oTitulo.ContaBancaria = ContaBancaria;
                            // ValorRec is read after every line has been added. The single título
                            // therefore carries the liquidation's full received value as both
                            // total and pending amount.
                            oTitulo.ValorTotal = oDocumentoLiquidar.ValorRec;
                            oTitulo.ValorPendente = oDocumentoLiquidar.ValorRec;
                            // Field 9 of RCCACL names both the collector and the salesperson, and
                            // field 4 holds the VAT total. Any sMSSETX characters are removed from
                            // each before use.
                            string Vendedor = MSSDUtils.cStrings.sysExtractString(dtRCC["RCCACL"].ToString(), 9, MSSDUtils.cStrings.sMSSSEPACL).Replace(MSSDUtils.cStrings.sMSSETX.ToString(), "");
                            double dTotalIva = MSSDUtils.cConversions.sysStringToDouble(MSSDUtils.cStrings.sysExtractString(dtRCC["RCCACL"].ToString(), 4, MSSDUtils.cStrings.sMSSSEPACL).Replace(MSSDUtils.cStrings.sMSSETX.ToString(), ""));

                            oTitulo.RespCobranca = Vendedor;
                            oTitulo.Vendedor = Vendedor;
                            oTitulo.TotalIva = dTotalIva;


                            // The exchange data is copied from the liquidation so the título uses
                            // the same rates and currency flag.
                            oTitulo.CambioMAlt = oDocumentoLiquidar.CambioMAlt;
                            oTitulo.CambioMBase = oDocumentoLiquidar.CambioMBase;
                            oTitulo.MoedaDaUEM = oDocumentoLiquidar.MoedaDaUEM;


                            // a data do 1º recebimento /pagamento é a data de vencimento por defeito
                            foreach (DataRow drRCP in dtRCP)
                            {
                                // The first payment row with a positive RCPVLC and a non-empty
                                // RCPDTC supplies the due date. Later rows are ignored, and if
                                // none matches, today's date is kept.
                                if (MSSDUtils.cConversions.sysStringToDouble(drRCP["RCPVLC"].ToString()) > 0 && drRCP["RCPDTC"].ToString() != "")
                                {
                                    dDataVencimento = MSSDUtils.cConversions.sysMSSDateToDateTime(drRCP["RCPDTC"].ToString());
                                    break;
                                }
                            }
                            oTitulo.DataVenc = dDataVencimento;

                            oTitulos.Insere(oTitulo);

                            // Generating títulos also needs the liquidation's own TipoLancamento,
                            // taken from the receipt type's series entry.
                            string sTipoLancamentoNormal = PrimaveraApp.Base.Series.DaValorAtributo("M", sTipoDoc, sSerieDoc, "TipoLancamento");
                            oDocumentoLiquidar.TipoLancamento = sTipoLancamentoNormal;


                            oDocumentoLiquidar.TitulosGerar = oTitulos;
                        }


                        //5º Validar a liquidação
                        if (PrimaveraApp.PagamentosRecebimentos.Liquidacoes.ValidaActualizacao(oDocumentoLiquidar, ref sErro))
                        {
                            //6º Gravar a liquidação
                            PrimaveraApp.PagamentosRecebimentos.Liquidacoes.Actualiza(oDocumentoLiquidar, ref sErro, bLiquidacao, bLiquidacaoPerda, bLiquidacaoCaixa);


                            // The treasury document is created only when the parameter is "1" and
                            // the liquidation type has LigaBNC set. It runs inside the same
                            // transaction, so a message from pDocTesouraria rolls back the saved
                            // liquidation as well.
                            if (MSSDatabase.cDatabase.pGetParValue("CFGLancaTesouraria") == "1")
                            {
                                var LigaCheck = PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.DaValorAtributo(oDocumentoLiquidar.Tipodoc, "LigaBNC");
                                if (LigaCheck == true)
                                {
                                    pDocTesouraria(oDocumentoLiquidar, dtRCC, dtRCP, drCurrentSalesman, out sMsg);
                                    if (sMsg != "") throw new Exception(sMsg);
                                }
                            }
                            

                        }
                        else
                        {
                            throw new Exception(sErro);
                        }
                    }

                    //Termina transacção
                    PrimaveraApp.TerminaTransaccao();

                    // The exit is reached both after a save and when RCCANU is "S", and it clears
                    // sMsg so the method returns true.
                    sMsg = "";
                }

                #endregion

                #region PagamentoDeCheques

                else if (sTipoCat == "5")
                {
                    // The transfer's destination account and state come from the receipt type's
                    // TipoConta and Estado attributes. Origin account and state are taken per line
                    // from each pendente. RCCANU is not consulted in this branch.
                    string sTipoContaSelecionado = PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.DaValorAtributo(sTipoDoc, "TipoConta");
                    string sEstadoSelecionado = PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.DaValorAtributo(sTipoDoc, "Estado");

                    //verificar se o recibo existe
                    if (PrimaveraApp.PagamentosRecebimentos.Transferencias.Existe(sFilial, sTipoDoc, sSerieDoc, iNumDoc))
                    {
                        throw new Exception("O documento já existe.");
                    }


                    //criar o objecto da transferencia
                    oDocumentoTransf = new CctBE100.CctBEDocumentoTransf();

                    oDocumentoTransf.Tipodoc = sTipoDoc;
                    oDocumentoTransf.TipoEntidade = sTipoEntidade;
                    oDocumentoTransf.Entidade = sEntidade;
                    oDocumentoTransf.Serie = sSerieDoc;
                    oDocumentoTransf.Moeda = sMoeda;
                    oDocumentoTransf.Filial = sFilial;
                    oDocumentoTransf.TipoConta = sTipoConta;
                    oDocumentoTransf.TipoContaDestino = sTipoContaSelecionado;
                    oDocumentoTransf.EstadoDestino = sEstadoSelecionado;

                    oDocumentoTransf.DataDoc = dDataDoc;
                    oDocumentoTransf.NumDoc = iNumDoc;
                    oDocumentoTransf.Modulo = "M";
                    oDocumentoTransf.TipoEntidadeDestino = sTipoEntidade;
                    oDocumentoTransf.EntidadeDestino = sEntidade;

                    // The transfer is always written in the base currency with exchange rates of 1
                    // and no retention. Its total is RCCVLR as given, not a sum of the lines.
                    oDocumentoTransf.Cambio = dCambio;
                    oDocumentoTransf.CambioMAlt = dCambio;
                    oDocumentoTransf.CambioMBase = dCambio;
                    oDocumentoTransf.MoedaDaUEM = true;
                    oDocumentoTransf.ValorRetencao = 0;
                    oDocumentoTransf.TotalDoc = dValorLiquidarConvertidoEuros;

                    var oLinhasTransf = new CctBE100.CctBELinhasTransf();

                    foreach (DataRow drRCL in dtRCL)
                    {
                        string sTipoDOCL = drRCL["RCLDOT"].ToString();
                        string sModuloDOCL = String.Empty;
                        string sTipoContaOrigem = String.Empty;
                        string sEstadoOrigem = String.Empty;
                        string sSerieDOL = drRCL["RCLDOS"].ToString();
                        string sNumDOL = drRCL["RCLDON"].ToString();
                        int iNumDOL = int.Parse(drRCL["RCLDON"].ToString());

                        //nº da prestação
                        short iNumPrestacao = 1;
                        //transferencia
                        short iNumTransferencia = 0;
                        string IDHistorico = "";

                        double dValorLiquidar = MSSDUtils.cConversions.sysStringToDouble(drRCL["RCLVLR"].ToString());

                        CctBE100.CctBEPendente oPendente = null;

                        // Module resolution works as in the liquidation path. One difference is
                        // that a sales pendente found by history id may replace module "V" with
                        // the pendente's own non-empty Modulo.
                        if (PrimaveraApp.Vendas.TabVendas.Existe(sTipoDOCL))
                        {
                            sModuloDOCL = "V";

                            if (MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 5, MSSDUtils.cStrings.sMSSSEPACL).IndexOf(";") == -1)
                            {
                                oPendente = PrimaveraApp.PagamentosRecebimentos.Pendentes.Edita(sFilial, sModuloDOCL, sTipoDOCL, sSerieDOL, iNumDOL, 1, 0);
                                if (oPendente == null)
                                {
                                    throw new Exception(string.Format("O Pendente {0} {1}/{2} Módulo={3} Filial={4} não existe no ERP!", sTipoDOCL, sSerieDOL, iNumDOL, sModuloDOCL, sFilial));
                                }
                            }
                            else
                            {
                                string sIDHistorico = MSSDUtils.cStrings.sysExtractString(MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 5, MSSDUtils.cStrings.sMSSSEPACL), 2, ";");
                                string sEstadoPend = MSSDUtils.cStrings.sysExtractString(MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 5, MSSDUtils.cStrings.sMSSSEPACL), 3, ";");
                                oPendente = PrimaveraApp.PagamentosRecebimentos.Pendentes.EditaPendenteEstadoID(sIDHistorico, sEstadoPend);
                                if (oPendente == null)
                                {
                                    throw new Exception(string.Format("O Pendente com o idhistorico={0} e estado={1} não existe no ERP!", sIDHistorico, sEstadoPend));
                                }

                                if (oPendente.Modulo != "" && oPendente.Modulo != null) sModuloDOCL = oPendente.Modulo;
                            }

                            sTipoContaOrigem = oPendente.TipoConta;
                            sEstadoOrigem = oPendente.Estado;

                            // IDHistorico, account and state from the pendente found are carried
                            // onto the transfer line so the ERP moves that specific pendente.
                            IDHistorico = oPendente.IDHistorico;
                        }
                        else if (PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.Existe(sTipoDOCL))
                        {
                            sModuloDOCL = "M";

                            if (MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 5, MSSDUtils.cStrings.sMSSSEPACL).IndexOf(";") == -1)
                            {
                                oPendente = PrimaveraApp.PagamentosRecebimentos.Pendentes.Edita(sFilial, sModuloDOCL, sTipoDOCL, sSerieDOL, iNumDOL, 1, 0);
                                if (oPendente == null)
                                {
                                    throw new Exception(string.Format("O Pendente {0} {1}/{2} Módulo={3} Filial={4} não existe no ERP!", sTipoDOCL, sSerieDOL, iNumDOL, sModuloDOCL, sFilial));
                                }
                            }
                            else
                            {
                                string sIDHistorico = MSSDUtils.cStrings.sysExtractString(MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 5, MSSDUtils.cStrings.sMSSSEPACL), 2, ";");
                                string sEstadoPend = MSSDUtils.cStrings.sysExtractString(MSSDUtils.cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 5, MSSDUtils.cStrings.sMSSSEPACL), 3, ";");
                                oPendente = PrimaveraApp.PagamentosRecebimentos.Pendentes.EditaPendenteEstadoID(sIDHistorico, sEstadoPend);
                                if (oPendente == null)
                                {
                                    throw new Exception(string.Format("O Pendente com o idhistorico={0} e estado={1} não existe no ERP!", sIDHistorico, sEstadoPend));
                                }
                            }

                            sTipoContaOrigem = oPendente.TipoConta;
                            sEstadoOrigem = oPendente.Estado;

                            IDHistorico = oPendente.IDHistorico;
                        }
                        else
                        {
                            throw new Exception(string.Format("O documento [{0}] não existe.", sTipoDOCL));
                        }


                        // Each line keeps installment 1 and transfer 0 rather than the pendente's
                        // values, and uses the current branch as origin. RCLVLR is sent as both
                        // received and original value, without any discount split.
                        var oLinhaTransf = new CctBE100.CctBELinhaTransf();
                        oLinhaTransf.FilialOrig = sFilial;
                        oLinhaTransf.ModuloOrig = sModuloDOCL;
                        oLinhaTransf.TipoDocOrig = sTipoDOCL;
                        oLinhaTransf.SerieOrig = sSerieDOL;
                        oLinhaTransf.NumDocOrig = sNumDOL;
                        oLinhaTransf.NumDocOrigInt = iNumDOL;
                        oLinhaTransf.MoedaDocOrig = sMoeda;
                        oLinhaTransf.TipoConta = sTipoContaOrigem;
                        oLinhaTransf.Estado = sEstadoOrigem;
                        oLinhaTransf.NumPrestacaoOrig = iNumPrestacao;
                        oLinhaTransf.NumTransferencia = iNumTransferencia;
                        oLinhaTransf.TransfereEntidade = false;
                        oLinhaTransf.ValorRec = dValorLiquidar;
                        oLinhaTransf.ValorOrig = dValorLiquidar;
                        oLinhaTransf.TipoEntidadeOrigem = sTipoEntidade;
                        oLinhaTransf.EntidadeOrigem = sEntidade;
                        oLinhaTransf.IDHistorico = IDHistorico;

                        // Lines go straight into the document's DocumentosTransferir collection.
                        // The oLinhasTransf collection built above is not used.
                        oDocumentoTransf.DocumentosTransferir.Insere(oLinhaTransf);
                    }

                    //validar a transferencia
                    if (PrimaveraApp.PagamentosRecebimentos.Transferencias.ValidaActualizacao(oDocumentoTransf, ref sErro))
                    {
                        //actualizar a transferencia bancária 
                        PrimaveraApp.PagamentosRecebimentos.Transferencias.Actualiza(oDocumentoTransf, sErro);

                        
                        // The parameter and the LigaBNC attribute of the transfer's type decide
                        // whether pDocTesourariaTrans runs. A message from it undoes the whole
                        // transaction.
                        if (MSSDatabase.cDatabase.pGetParValue("CFGLancaTesouraria") == "1")
                        {
                            dynamic LigaCheck = false;
                            if (sTipoCat == "3" || sTipoCat == "6")
                            {
                                LigaCheck = PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.DaValorAtributo(oDocumentoLiquidar.Tipodoc, "LigaBNC");
                            }
                            else if (sTipoCat == "5")
                            {
                                LigaCheck = PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.DaValorAtributo(oDocumentoTransf.Tipodoc, "LigaBNC");
                            }


                            if (LigaCheck == true)
                            {
                                pDocTesourariaTrans(oDocumentoTransf, dtRCC, dtRCP, drCurrentSalesman, out sMsg); 
                                if (sMsg != "") throw new Exception(sMsg);
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(sErro);
                    }

                    //Termina transacção
                    PrimaveraApp.TerminaTransaccao();

                    // Clearing sMsg after the transaction ends makes the method return true.
                    sMsg = "";
                }

                #endregion

                else throw new Exception("Tipo de Documento de Conta-Corrente inválido");




            }
            catch (Exception e)
            {
                // Exceptions are caught here instead of being rethrown, and an open transaction is
                // rolled back. Every failure becomes sMsg with a false return.
                sMsg = e.Message;
                // A failure at any point after IniciaTransaccao undoes every ERP change made so
                // far in this call, including documents already saved by Actualiza.
                if (bEmTransaccao) PrimaveraApp.DesfazTransaccao();
            }

            // The outcome is derived only from sMsg. An empty message means success, and any text
            // means failure with that text returned to the caller.
            if (sMsg == "") return true;
            else return false;
        }

        #endregion
    }
}
