// Stand-in for the ERP's API (a host program, not rebuilt): the current-accounts module's settlements, pending items, bills and transfers.
namespace CctBE100
{
    using System;
    using StdBE100;

    public class CctBEDocumentoLiq : StdBERegisto
    {
        public string ID { get; set; }
        public string Filial { get; set; }
        public string Tipodoc { get; set; }
        public string Serie { get; set; }
        public string NumDoc { get; set; }
        public string TipoEntidade { get; set; }
        public string Entidade { get; set; }
        public string TipoConta { get; set; }
        public string Moeda { get; set; }
        public bool MoedaDaUEM { get; set; }
        public double Cambio { get; set; }
        public double CambioMAlt { get; set; }
        public double CambioMBase { get; set; }
        public DateTime DataDoc { get; set; }
        public DateTime DataIntroducao { get; set; }
        public DateTime DataUltimaActualizacao { get; set; }
        public string TipoLancamento { get; set; }
        public double ValorRec { get; set; }
        public CctBELinhasLiq LinhasLiquidacao { get; set; } = new CctBELinhasLiq();
        public CctBETitulos TitulosGerar { get; set; } = new CctBETitulos();
    }

    public class CctBEPendente : StdBERegisto
    {
        public string Filial { get; set; }
        public string Modulo { get; set; }
        public string Tipodoc { get; set; }
        public string Serie { get; set; }
        public int NumDocInt { get; set; }
        public int NumPrestacao { get; set; }
        public int NumTransferencia { get; set; }
        public string IDHistorico { get; set; }
        public string Estado { get; set; }
        public string TipoConta { get; set; }
        public double ValorPendente { get; set; }
    }

    public class CctBETabCCorrente : StdBERegisto
    {
        public string Documento { get; set; }
        public string TipoDocumento { get; set; } = "";
        public bool LigaBNC { get; set; }
        public string Estado { get; set; } = "";
        public string TipoConta { get; set; } = "";
        public string DocTesAGerar { get; set; } = "";
    }

    public class CctBETitulo : StdBERegisto
    {
        public string ID { get; set; }
        public string Tipodoc { get; set; }
        public string Serie { get; set; }
        public string TipoEntidade { get; set; }
        public string Entidade { get; set; }
        public string TipoConta { get; set; }
        public string Estado { get; set; }
        public string Moeda { get; set; }
        public bool MoedaDaUEM { get; set; }
        public double CambioMAlt { get; set; }
        public double CambioMBase { get; set; }
        public DateTime DataDoc { get; set; }
        public DateTime DataVenc { get; set; }
        public string TipoLancamento { get; set; }
        public string ContaBancaria { get; set; }
        public double ValorTotal { get; set; }
        public double ValorPendente { get; set; }
        public double TotalIva { get; set; }
        public string RespCobranca { get; set; }
        public string Vendedor { get; set; }
    }

    public class CctBEDocumentoTransf : StdBERegisto
    {
        public string ID { get; set; }
        public string Filial { get; set; }
        public string Tipodoc { get; set; }
        public string Serie { get; set; }
        public int NumDoc { get; set; }
        public string Modulo { get; set; }
        public string TipoEntidade { get; set; }
        public string Entidade { get; set; }
        public string TipoConta { get; set; }
        public string TipoEntidadeDestino { get; set; }
        public string EntidadeDestino { get; set; }
        public string TipoContaDestino { get; set; }
        public string EstadoDestino { get; set; }
        public string Moeda { get; set; }
        public bool MoedaDaUEM { get; set; }
        public double Cambio { get; set; }
        public double CambioMAlt { get; set; }
        public double CambioMBase { get; set; }
        public DateTime DataDoc { get; set; }
        public double ValorRetencao { get; set; }
        public double TotalDoc { get; set; }
        public CctBELinhasTransf DocumentosTransferir { get; set; } = new CctBELinhasTransf();
    }

    public class CctBETitulos : StdBEColeccao<CctBETitulo>
    {
    }

    public class CctBELinhaLiq : StdBERegisto
    {
        public string FilialOrig { get; set; }
        public string ModuloOrig { get; set; }
        public string TipoDocOrig { get; set; }
        public string SerieOrig { get; set; }
        public int NumDocOrig { get; set; }
        public int NumPrestacao { get; set; }
        public int NumTransferencia { get; set; }
        public string Estado { get; set; }
        public string TipoConta { get; set; }
        public double ValorRec { get; set; }
        public double ValorDesconto { get; set; }
    }

    public class CctBELinhasLiq : StdBEColeccao<CctBELinhaLiq>
    {
    }

    public class CctBELinhaTransf : StdBERegisto
    {
        public string FilialOrig { get; set; }
        public string ModuloOrig { get; set; }
        public string TipoDocOrig { get; set; }
        public string SerieOrig { get; set; }
        public string NumDocOrig { get; set; }
        public int NumDocOrigInt { get; set; }
        public int NumPrestacaoOrig { get; set; }
        public int NumTransferencia { get; set; }
        public string MoedaDocOrig { get; set; }
        public string TipoConta { get; set; }
        public string Estado { get; set; }
        public string IDHistorico { get; set; }
        public bool TransfereEntidade { get; set; }
        public string TipoEntidadeOrigem { get; set; }
        public string EntidadeOrigem { get; set; }
        public double ValorRec { get; set; }
        public double ValorOrig { get; set; }
    }

    public class CctBELinhasTransf : StdBEColeccao<CctBELinhaTransf>
    {
    }
}

namespace ICctBS100
{
    using System;
    using ErpBS100;
    using StdBE100;
    using CctBE100;

    public class CctBS
    {
        public readonly CctBSLiquidacoes Liquidacoes;
        public readonly CctBSPendentes Pendentes;
        public readonly CctBSTabCCorrentes TabCCorrentes;
        public readonly CctBSTitulos Titulos;
        public readonly CctBSTransferencias Transferencias;

        public CctBS(ErpBS erp)
        {
            Liquidacoes = new CctBSLiquidacoes(erp);
            Pendentes = new CctBSPendentes(erp);
            TabCCorrentes = new CctBSTabCCorrentes(erp);
            Titulos = new CctBSTitulos(erp);
            Transferencias = new CctBSTransferencias(erp);
        }
    }

    public class CctBSLiquidacoes : ErpBSMotor<CctBEDocumentoLiq>
    {
        public CctBSLiquidacoes(ErpBS erp) : base(erp, "CctBS.Liquidacoes", r => new object[] { r.Filial, r.Tipodoc, r.Serie, r.NumDoc }) { }

        /// <summary>Base-currency settlements take the rates of 1.</summary>
        public void PreencheDadosRelacionados(CctBEDocumentoLiq oDoc)
        {
            if (oDoc.Cambio == 0) oDoc.Cambio = 1;
            if (oDoc.CambioMAlt == 0) oDoc.CambioMAlt = 1;
            if (oDoc.CambioMBase == 0) oDoc.CambioMBase = 1;
            if (string.IsNullOrEmpty(oDoc.Moeda) || oDoc.Moeda == Erp.Contexto.MoedaBase) oDoc.MoedaDaUEM = true;
        }

        /// <summary>Appends a line that settles dValorRec (and the discount dValorDesconto) of the stored pending item.</summary>
        public void AdicionaLinha(CctBEDocumentoLiq oDoc, string sFilial, string sModulo, string sTipoDoc, string sSerie, int iNumDoc, int iNumPrestacao, string sEstado, int iNumTransferencia, ref double dValorRec, ref double dValorDesconto, double dValorDescontar)
        {
            CctBEPendente oPendente = Erp.PagamentosRecebimentos.Pendentes.Edita(sFilial, sModulo, sTipoDoc, sSerie, iNumDoc, iNumPrestacao, iNumTransferencia);
            if (oPendente == null)
                throw new Exception(string.Format("O pendente {0} {1}/{2} (módulo {3}, filial {4}, prestação {5}, transferência {6}) não existe.", sTipoDoc, sSerie, iNumDoc, sModulo, sFilial, iNumPrestacao, iNumTransferencia));

            CctBELinhaLiq oLinha = new CctBELinhaLiq();
            oLinha.FilialOrig = sFilial;
            oLinha.ModuloOrig = sModulo;
            oLinha.TipoDocOrig = sTipoDoc;
            oLinha.SerieOrig = sSerie;
            oLinha.NumDocOrig = iNumDoc;
            oLinha.NumPrestacao = iNumPrestacao;
            oLinha.NumTransferencia = iNumTransferencia;
            oLinha.Estado = sEstado;
            oLinha.TipoConta = oPendente.TipoConta;
            oLinha.ValorRec = dValorRec;
            oLinha.ValorDesconto = dValorDesconto;
            oDoc.LinhasLiquidacao.Insere(oLinha);
            oDoc.ValorRec = TotalLinhas(oDoc);
        }

        private static double TotalLinhas(CctBEDocumentoLiq oDoc)
        {
            double dTotal = 0;
            foreach (CctBELinhaLiq oLinha in oDoc.LinhasLiquidacao)
                dTotal += oLinha.ValorRec;
            return dTotal;
        }

        /// <summary>
        /// This stub always returns true and never sets sErro, unlike the ERP, whose engines check
        /// the document and return false with the reason in sErro.
        /// </summary>
        public bool ValidaActualizacao(CctBEDocumentoLiq oDoc, ref string sErro)
        {
            return true;
        }

        /// <summary>Numbers a new settlement, totals its lines and lowers the settled pending items.</summary>
        public new void Actualiza(CctBEDocumentoLiq oDoc)
        {
            if (Le(oDoc.Filial, oDoc.Tipodoc, oDoc.Serie, oDoc.NumDoc) == null)
            {
                int.TryParse(oDoc.NumDoc, out int iNumDoc);
                oDoc.NumDoc = Erp.Base.Series.AtribuiNumero("M", oDoc.Tipodoc, oDoc.Serie, iNumDoc).ToString();
                foreach (CctBELinhaLiq oLinha in oDoc.LinhasLiquidacao)
                {
                    CctBEPendente oPendente = Erp.PagamentosRecebimentos.Pendentes.Edita(oLinha.FilialOrig, oLinha.ModuloOrig, oLinha.TipoDocOrig, oLinha.SerieOrig, oLinha.NumDocOrig, oLinha.NumPrestacao, oLinha.NumTransferencia);
                    if (oPendente == null) continue;
                    oPendente.ValorPendente -= oLinha.ValorRec + oLinha.ValorDesconto;
                    Erp.PagamentosRecebimentos.Pendentes.Actualiza(oPendente);
                }
            }
            if (string.IsNullOrEmpty(oDoc.ID)) oDoc.ID = Guid.NewGuid().ToString();
            oDoc.ValorRec = TotalLinhas(oDoc);
            base.Actualiza(oDoc);
        }

        /// <summary>
        /// This stub ignores sErro and never fills it, unlike the ERP, which reports failures
        /// through it.
        /// </summary>
        public void Actualiza(CctBEDocumentoLiq oDoc, ref string sErro)
        {
            Actualiza(oDoc);
        }

        /// <summary>
        /// This stub ignores sErro and the three settlement flags; every call saves the document
        /// the same way.
        /// </summary>
        public void Actualiza(CctBEDocumentoLiq oDoc, ref string sErro, bool bLiquidacao, bool bLiquidacaoPerda, bool bLiquidacaoCaixa)
        {
            Actualiza(oDoc);
        }
    }

    public class CctBSPendentes : ErpBSMotor<CctBEPendente>
    {
        public CctBSPendentes(ErpBS erp) : base(erp, "CctBS.Pendentes", r => new object[] { r.Filial, r.Modulo, r.Tipodoc, r.Serie, r.NumDocInt, r.NumPrestacao, r.NumTransferencia }) { }

        public CctBEPendente EditaPendenteEstadoID(string sIDHistorico, string sEstado)
        {
            foreach (CctBEPendente oPendente in Todos)
                if (string.Equals(oPendente.IDHistorico, sIDHistorico, StringComparison.OrdinalIgnoreCase) && string.Equals(oPendente.Estado, sEstado, StringComparison.OrdinalIgnoreCase))
                    return Copia(oPendente);
            return null;
        }
    }

    public class CctBSTabCCorrentes : ErpBSMotor<CctBETabCCorrente>
    {
        public CctBSTabCCorrentes(ErpBS erp) : base(erp, "CctBS.TabCCorrentes", r => new object[] { r.Documento }) { }
    }

    public class CctBSTitulos : ErpBSMotor<CctBETitulo>
    {
        public CctBSTitulos(ErpBS erp) : base(erp, "CctBS.Titulos", r => new object[] { r.ID }) { }

        /// <summary>
        /// This is an empty body in this stub, unlike the ERP, where this fills the bill's derived
        /// fields before it is saved.
        /// </summary>
        public void PreencheDadosRelacionados(CctBETitulo oTitulo)
        {
        }
    }

    public class CctBSTransferencias : ErpBSMotor<CctBEDocumentoTransf>
    {
        public CctBSTransferencias(ErpBS erp) : base(erp, "CctBS.Transferencias", r => new object[] { r.Filial, r.Tipodoc, r.Serie, r.NumDoc }) { }

        /// <summary>
        /// This stub always returns true and never sets sErro, unlike the ERP, which checks the
        /// transfer and reports why it fails.
        /// </summary>
        public bool ValidaActualizacao(CctBEDocumentoTransf oDoc, ref string sErro)
        {
            return true;
        }

        public new void Actualiza(CctBEDocumentoTransf oDoc)
        {
            if (Le(oDoc.Filial, oDoc.Tipodoc, oDoc.Serie, oDoc.NumDoc) == null)
                oDoc.NumDoc = Erp.Base.Series.AtribuiNumero("M", oDoc.Tipodoc, oDoc.Serie, oDoc.NumDoc);
            if (string.IsNullOrEmpty(oDoc.ID)) oDoc.ID = Guid.NewGuid().ToString();
            base.Actualiza(oDoc);
        }

        /// <summary>
        /// This stub ignores sErro and never fills it.
        /// </summary>
        public void Actualiza(CctBEDocumentoTransf oDoc, string sErro)
        {
            Actualiza(oDoc);
        }
    }
}
