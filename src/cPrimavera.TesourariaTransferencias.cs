/*
 * Builds and saves one treasury document in the ERP from either a current-account settlement
 * document or a sales document, using a LORREVEX header row and its payment rows. The header row
 * comes from a table named "RCC" or "DCC", and column names are read with that prefix. Header
 * fields come from the settlement document when one is given, otherwise from the sale. Each
 * payment row becomes one treasury line. Its cash account is picked from the current salesman row
 * or from treasury defaults. Its amount goes to credit or debit according to the bank movement's
 * attributes. Any failure is caught and returned as a message, so the boolean result and sMsg
 * always agree.
 */
using ErpBS100;
using System;
using System.Data;
using System.Globalization;
using static LORREVEXDriver.cDriver;
using static MSSDUtils.cConversions;
using static MSSDUtils.cStrings;

namespace SolsaVio
{
    public partial class cPrimavera
    {
        public static bool pDocTesourariaTrans(CctBE100.CctBEDocumentoTransf mDocLiq, DataRow dtCab, DataRow[] dtPag, DataRow drCurrentSalesman, out string sMsg, VndBE100.VndBEDocumentoVenda DocVenda)
        {
            sMsg = "";

            try
            {
                TesBE100.TesBEDocumentoTesouraria mDocTesouraria = new TesBE100.TesBEDocumentoTesouraria();

                DataRow drDocLiq = null;
                if (mDocLiq != null)
                {
                    // Looks up the LORREVEX document definition of the settlement type. This row
                    // is later checked for DOCVndCli to decide where the salesman code comes from.
                    drDocLiq = pGetDocumentByLORREVEXCode(mDocLiq.Tipodoc, out sMsg);
                }
                else
                {
                    drDocLiq = pGetDocumentByLORREVEXCode(DocVenda.Tipodoc, out sMsg);
                }

                // A sale overrides the lookup above, so with a sale present drDocLiq describes the
                // header's DCCTPD type.
                if (DocVenda != null)
                {
                    drDocLiq = pGetDocumentByLORREVEXCode(dtCab["DCCTPD"].ToString(), out sMsg);
                }

                DataRow drDocument = null;
                // drDocument is only set for sales headers. It stays null for "RCC" headers, which
                // makes ModuloOrigem "M" and keeps IdDocOrigem from the settlement below.
                if (dtCab.Table.TableName == "DCC")
                    drDocument = pGetDocumentByLORREVEXCode(dtCab["DCCTPD"].ToString(), out sMsg);

                //Lancamento Rapido de Bancos
                string sDocTes = PrimaveraApp.Tesouraria.Parametros.Edita().LancRapidoBancosDocTes;

                // The global quick bank entry document wins. Only when it is blank is the per-type
                // DocTesAGerar attribute read, from the current-account table for "RCC" headers or
                // the sales table otherwise.
                if (sDocTes == string.Empty)
                {
                    if (dtCab.Table.TableName == "RCC")
                        sDocTes = PrimaveraApp.PagamentosRecebimentos.TabCCorrentes.DaValorAtributo(dtCab["RCCTPD"].ToString(), "DocTesAGerar");
                    else sDocTes = PrimaveraApp.Vendas.TabVendas.DaValorAtributo(dtCab["DCCTPD"].ToString(), "DocTesAGerar");

                    if (sDocTes == string.Empty) throw new Exception("Documento de Tesouraria não configurado [Lançamento Bancos].");
                }

                mDocTesouraria.Tipodoc = sDocTes;


                // The date only chooses which default series applies. It is the header's RCCDTA or
                // DCCDTA, and the current time is used only when neither branch matches.
                DateTime dt = DateTime.Now;
                if (mDocLiq != null && DocVenda == null)
                    dt = sysLORREVEXDateToDateTime(dtCab["RCCDTA"].ToString());
                if (DocVenda != null)
                    dt = sysLORREVEXDateToDateTime(dtCab["DCCDTA"].ToString());
                string sSerie = PrimaveraApp.Base.Series.DaSerieDefeito("B", sDocTes, dt);
                mDocTesouraria.Serie = sSerie;

                // Without a transfer document the sale gives the header's data and totals.
                mDocTesouraria.Data = mDocLiq != null ? mDocLiq.DataDoc : DocVenda.DataDoc;
                mDocTesouraria.TipoEntidade = mDocLiq != null ? mDocLiq.TipoEntidade : DocVenda.TipoEntidade;
                mDocTesouraria.Entidade = mDocLiq != null ? mDocLiq.Entidade : DocVenda.Entidade;
                mDocTesouraria.Filial = mDocLiq != null ? mDocLiq.Filial : DocVenda.Filial;
                mDocTesouraria.Moeda = mDocLiq != null ? mDocLiq.Moeda : DocVenda.Moeda;
                mDocTesouraria.MoedaUEM = mDocLiq != null ? mDocLiq.MoedaDaUEM : DocVenda.MoedaDaUEM;
                // "V" is chosen only for a sales header whose definition has DOCCateg "3"; every
                // other case gives "M".
                mDocTesouraria.ModuloOrigem = !(drDocument != null) || drDocument["DOCCateg"].ToString() != "3" ? "M" : "V";
                mDocTesouraria.TotalDebito = mDocLiq != null ? mDocLiq.TotalDoc : DocVenda.TotalDocumento;
                mDocTesouraria.ValorMovimento = mDocLiq != null ? mDocLiq.TotalDoc : DocVenda.TotalDocumento;
                mDocTesouraria.IdDocOrigem = mDocLiq != null ? mDocLiq.ID : "";
                if (drDocument != null && drDocument["DOCCateg"].ToString() == "3")
                    mDocTesouraria.IdDocOrigem = DocVenda.ID;
                // The text names the settlement document when there is one and the header is not a
                // category "3" sale; otherwise it describes the sale from the header's type,
                // series and number.
                mDocTesouraria.Observacoes = mDocLiq != null && (drDocument == null || drDocument["DOCCateg"].ToString() != "3") ? "Documento de Conta Corrente " + mDocLiq.Tipodoc + " Nº " + mDocLiq.NumDoc.ToString() + "/" + mDocLiq.Serie : "Documento de Venda " + dtCab["DCCTPD"].ToString() + " " + dtCab["DCCSER"].ToString() + "/" + dtCab["DCCNDC"].ToString();
                mDocTesouraria.TipoLancamento = PrimaveraApp.Base.Series.DaValorAtributo("B", sDocTes, sSerie, "TipoLancamento");

                string sMsgErro = string.Empty;
                // With no payment rows the document is still validated and saved, just without
                // lines.
                if (dtPag != null && dtPag.Length > 0)
                {
                    foreach (DataRow pagamento in dtPag)
                    {
                        string DescricaoAtr = "Descricao", NumeroDiasAtr = "NumDias", TipoMovimentoAtr = "TipoMv", ChequeAtr = "Cheque", NumerarioAtr = "Numerario";

                        string CartaoCreditoAtr = "CartaoCredito", OutroAtr = "Outro";

                        // CodVendedor is only used in the error messages below, to say whose
                        // account setting is missing.
                        string CodVendedor = drCurrentSalesman["USRVND"].ToString();

                        // When the document definition has DOCVndCli "2", the salesman is taken
                        // from a separator-delimited header field: field 38 of DCCACL for sales,
                        // field 9 of RCCACL otherwise. The ETX character is stripped, and the
                        // current salesman is the fallback when the field is empty.
                        if (drDocLiq["DOCVndCli"].ToString() == "2")
                        {
                            if (DocVenda != null)
                                CodVendedor = sysExtractString(dtCab["DCCACL"].ToString(), 38, sMSSSEPACL).Replace(sMSSETX.ToString(), "");
                            else CodVendedor = sysExtractString(dtCab["RCCACL"].ToString(), 9, sMSSSEPACL).Replace(sMSSETX.ToString(), "");
                            if (CodVendedor == "")
                                CodVendedor = drCurrentSalesman["USRVND"].ToString();
                        }


                        // Payment columns are named by the payment table's name plus a suffix. For
                        // a table named "X" the movement code is "XTIP" and the amounts are
                        // "XVLD", "XVLC" or "XVLO".
                        string MovimentoBancario = pagamento[pagamento.Table.TableName + "TIP"].ToString();

                        string DescricaoMovimento = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(MovimentoBancario, DescricaoAtr);
                        DateTime DataLancamento = mDocTesouraria.Data;
                        string sNumDias = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(MovimentoBancario, NumeroDiasAtr).ToString();
                        double NumDias = sysStringToDouble(sNumDias);
                        // Value date is the document date shifted by the movement's NumDias. For
                        // example, NumDias 2 puts the value date two days after the document date.
                        DateTime DataValor = mDocTesouraria.Data.AddDays(NumDias);
                        double CambioDoc = mDocLiq != null ? mDocLiq.Cambio : DocVenda.Cambio;
                        double CambioMAlt = mDocLiq != null ? mDocLiq.CambioMAlt : DocVenda.CambioMAlt;
                        double CambioMBase = mDocLiq != null ? mDocLiq.CambioMBase : DocVenda.CambioMBase;
                        string sMapa = string.Empty, ContaLiquidez = string.Empty;
                        double ValorMovimento = 0;
                        bool bPreDatado = false;

                        // For settlement headers, field 9 of RCCACL equal to "D" marks the line as
                        // pre-dated when it is added. Cheques recompute this flag further down.
                        if (DocVenda == null && sysExtractString(dtCab["RCCACL"].ToString(), 9, sMSSSEPACL).Replace(sMSSETX.ToString(), "") == "D")
                            bPreDatado = true;

                        // The line is added with a zero amount and no account. Both are filled in
                        // on the line object after the movement's attributes are read.
                        PrimaveraApp.Tesouraria.Documentos.AdicionaLinha(mDocTesouraria, MovimentoBancario, sMapa, mDocTesouraria.Moeda, ValorMovimento, mDocTesouraria.TipoEntidade, mDocTesouraria.Entidade, ContaLiquidez, DescricaoMovimento, bPreDatado);
                        // The line just added is the last one, so NumItens is its index for
                        // GetEdita.
                        int linha = mDocTesouraria.Linhas.NumItens;
                        TesBE100.TesBELinhaDocTesouraria linhaDocumentoTesouraria = mDocTesouraria.Linhas.GetEdita(linha);
                        linhaDocumentoTesouraria.DataMovimento = DataLancamento;
                        linhaDocumentoTesouraria.DataValor = DataValor;
                        linhaDocumentoTesouraria.Cambio = CambioDoc;
                        linhaDocumentoTesouraria.CambioMAlt = CambioMAlt;
                        linhaDocumentoTesouraria.CambioMBase = CambioMBase;
                        // The header exchange rates are rewritten on every pass with the same
                        // values taken from the source document.
                        mDocTesouraria.Cambio = CambioDoc;
                        mDocTesouraria.CambioMAlt = CambioMAlt;
                        mDocTesouraria.CambioMBase = CambioMBase;

                        bool bNumerario = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(MovimentoBancario, NumerarioAtr);
                        bool bCheque = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(MovimentoBancario, ChequeAtr);
                        bool bCartao = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(MovimentoBancario, CartaoCreditoAtr);
                        bool bOutro = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(MovimentoBancario, OutroAtr);

                        // Cash and cheque movements use the salesman's USRContaNumer or the
                        // suggested cash account. A named account must exist, and having neither
                        // stops the whole document.
                        if (bNumerario || bCheque)

                        {
                            ContaLiquidez = drCurrentSalesman["USRContaNumer"].ToString();
                            if (ContaLiquidez == string.Empty)
                            {
                                string sContaCaixaDefault = PrimaveraApp.Tesouraria.Parametros.Edita().ContaCaixaSugestao;
                                if (sContaCaixaDefault == string.Empty)
                                    throw new Exception(string.Format("Conta caixa para o vendedor [{0}] não definida.", CodVendedor));
                                linhaDocumentoTesouraria.Conta = sContaCaixaDefault;
                            }
                            else
                            {
                                if (!PrimaveraApp.Tesouraria.ContasBancarias.Existe(ContaLiquidez))
                                    throw new Exception(string.Format("Conta caixa [{0}] definida para o vendedor [{1}] não existe.", ContaLiquidez, CodVendedor));
                                linhaDocumentoTesouraria.Conta = ContaLiquidez;
                            }
                        }
                        else if (bCartao || bOutro)
                        {
                            ContaLiquidez = drCurrentSalesman["USRContaCheque"].ToString();
                            if (ContaLiquidez == string.Empty)
                            {
                                string sContaOrdemDefault = PrimaveraApp.Tesouraria.Parametros.Edita().ContaOrdemSugestao;
                                if (sContaOrdemDefault == string.Empty)
                                    throw new Exception(string.Format("Conta Banco para o vendedor [{0}] não definida.", CodVendedor));
                                linhaDocumentoTesouraria.Conta = sContaOrdemDefault;
                            }
                            else
                            {
                                if (!PrimaveraApp.Tesouraria.ContasBancarias.Existe(ContaLiquidez))
                                    throw new Exception(string.Format("Conta Banco [{0}] definida para o vendedor [{1}] não existe.", ContaLiquidez, CodVendedor));
                                linhaDocumentoTesouraria.Conta = ContaLiquidez;
                            }
                        }


                        // Amounts are taken as absolute values, so the sign is set only by
                        // Natureza below. Cash reads the VLD column, cheque reads VLC, and all
                        // other movements read VLO.
                        if (bNumerario)
                        {
                            ValorMovimento = Math.Abs(sysStringToDouble(pagamento[pagamento.Table.TableName + "VLD"].ToString()));
                        }
                        else if (bCheque)
                        {
                            string sBalcao = pagamento[pagamento.Table.TableName + "BAN"].ToString();
                            linhaDocumentoTesouraria.BalcaoCheque = sBalcao;
                            string sNumero = pagamento[pagamento.Table.TableName + "NMC"].ToString();
                            linhaDocumentoTesouraria.Numero = sNumero;
                            // The cheque date column must be exactly yyyyMMdd, or ParseExact
                            // throws and the whole document fails. It replaces the movement date,
                            // and the value date is recomputed from it.
                            DateTime DataMovBancario = DateTime.ParseExact(pagamento[pagamento.Table.TableName + "DTC"].ToString(), "yyyyMMdd", CultureInfo.InvariantCulture);
                            linhaDocumentoTesouraria.DataMovimento = DataMovBancario;
                            DataValor = linhaDocumentoTesouraria.DataMovimento.AddDays(NumDias);
                            linhaDocumentoTesouraria.DataValor = DataValor;
                            // A cheque dated after the document date is pre-dated. For example, a
                            // cheque five days later with NumDias 2 gets that later movement date,
                            // a value date two days after it, and PreDatado true.
                            if (mDocTesouraria.Data < DateTime.ParseExact(pagamento[pagamento.Table.TableName + "DTC"].ToString(), "yyyyMMdd", CultureInfo.InvariantCulture))
                                bPreDatado = true;
                            else bPreDatado = false;
                            linhaDocumentoTesouraria.PreDatado = bPreDatado;
                            ValorMovimento = Math.Abs(sysStringToDouble(pagamento[pagamento.Table.TableName + "VLC"].ToString()));

                        }
                        else
                        {
                            ValorMovimento = Math.Abs(sysStringToDouble(pagamento[pagamento.Table.TableName + "VLO"].ToString()));
                        }

                        string sTipo = PrimaveraApp.Tesouraria.TabBancos.DaValorAtributo(MovimentoBancario, TipoMovimentoAtr);
                        linhaDocumentoTesouraria.Natureza = sTipo;
                        // Only TipoMv "C" books a credit; any other value, including empty, books
                        // a debit.
                        if (sTipo == "C")
                            linhaDocumentoTesouraria.Credito = ValorMovimento;
                        else
                            linhaDocumentoTesouraria.Debito = ValorMovimento;

                        linhaDocumentoTesouraria.MovimentoBancario = MovimentoBancario;
                    }
                }

                // ValidaActualizacao fills sMsgErro with the reason when it rejects the document.
                // The document is saved only after it passes validation.
                if (PrimaveraApp.Tesouraria.Documentos.ValidaActualizacao(mDocTesouraria, ref sMsgErro))
                {
                    PrimaveraApp.Tesouraria.Documentos.Actualiza(mDocTesouraria, sMsgErro);
                }
                else throw new Exception(sMsgErro);
            }
            catch (Exception exc)
            {
                sMsg = exc.Message;
            }
            // Any message still left in sMsg by the document lookups at the start also makes the
            // result false, even when saving succeeded.
            return sMsg == "";
        }
    }
    
}
