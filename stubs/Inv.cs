// Stand-in for the ERP's API (a host program, not rebuilt): the inventory module's lots and transfers.
namespace InvBE100
{
    using System;
    using StdBE100;
    using BasBE100;

    public class InvBEArtigoLote : StdBERegisto
    {
        public string Artigo { get; set; }
        public string Lote { get; set; }
        public string Descricao { get; set; }
        public DateTime DataFabrico { get; set; }
        public DateTime DataValidade { get; set; }
    }

    public class InvBEDocumentoTransf : StdBERegisto
    {
        public string Filial { get; set; }
        public string Tipodoc { get; set; }
        public string Serie { get; set; }
        public int NumDoc { get; set; }
        public DateTime Data { get; set; }
        public string TipoEntidade { get; set; }
        public string Moeda { get; set; }
        public double Cambio { get; set; }
        public double CambioMBase { get; set; }
        public double CambioMAlt { get; set; }
        public string Observacoes { get; set; }
        public InvBELinhasOrigemTransf LinhasOrigem { get; set; } = new InvBELinhasOrigemTransf();
    }

    public class InvBELinhaOrigemTransf : StdBERegisto
    {
        public string TipoLinha { get; set; }
        public string Artigo { get; set; }
        public string Descricao { get; set; }
        public string Armazem { get; set; }
        public string Localizacao { get; set; }
        public string Lote { get; set; }
        public BasBENumerosSerie NumerosSerie { get; set; } = new BasBENumerosSerie();
        public double Quantidade { get; set; }
        public double QuantFormula { get; set; }
        public string Unidade { get; set; }
        public double FactorConv { get; set; }
        public int ArredFConv { get; set; }
        public double PrecUnit { get; set; }
        public double VariavelA { get; set; }
        public double VariavelB { get; set; }
        public double VariavelC { get; set; }
        public DateTime DataStock { get; set; }
        public string INV_EstadoOrigem { get; set; }
        public InvBELinhasDestinoTransf LinhasDestino { get; set; } = new InvBELinhasDestinoTransf();
    }

    public class InvBELinhaDestinoTransf : StdBERegisto
    {
        public string TipoLinha { get; set; }
        public string Artigo { get; set; }
        public string Armazem { get; set; }
        public string Localizacao { get; set; }
        public string Lote { get; set; }
        public BasBENumerosSerie NumerosSerie { get; set; } = new BasBENumerosSerie();
        public double Quantidade { get; set; }
        public double QuantFormula { get; set; }
        public string Unidade { get; set; }
        public double FactorConv { get; set; }
        public int ArredFConv { get; set; }
        public double PrecUnit { get; set; }
        public double VariavelA { get; set; }
        public double VariavelB { get; set; }
        public double VariavelC { get; set; }
        public DateTime DataStock { get; set; }
        public string INV_EstadoDestino { get; set; }
    }

    public class InvBELinhasOrigemTransf : StdBEColeccao<InvBELinhaOrigemTransf>
    {
    }

    public class InvBELinhasDestinoTransf : StdBEColeccao<InvBELinhaDestinoTransf>
    {
        public void Add(InvBELinhaDestinoTransf linha) { Insere(linha); }
    }
}

namespace IInvBS100
{
    using System;
    using ErpBS100;
    using StdBE100;
    using InvBE100;

    public class InvBS
    {
        public readonly InvBSArtigosLotes ArtigosLotes;
        public readonly InvBSTransferencias Transferencias;

        public InvBS(ErpBS erp)
        {
            ArtigosLotes = new InvBSArtigosLotes(erp);
            Transferencias = new InvBSTransferencias(erp);
        }
    }

    public class InvBSArtigosLotes : ErpBSMotor<InvBEArtigoLote>
    {
        public InvBSArtigosLotes(ErpBS erp) : base(erp, "InvBS.ArtigosLotes", r => new object[] { r.Artigo, r.Lote }) { }
    }

    public class InvBSTransferencias : ErpBSMotor<InvBEDocumentoTransf>
    {
        public InvBSTransferencias(ErpBS erp) : base(erp, "InvBS.Transferencias", r => new object[] { r.Tipodoc, r.NumDoc, r.Filial, r.Serie }) { }

        public InvBEDocumentoTransf PreencheDadosRelacionados(InvBEDocumentoTransf doc)
        {
            if (string.IsNullOrEmpty(doc.Moeda)) doc.Moeda = Erp.Contexto.MoedaBase;
            return doc;
        }

        public void Actualiza(InvBEDocumentoTransf doc, ref string sMsg)
        {
            if (Le(doc.Tipodoc, doc.NumDoc, doc.Filial, doc.Serie) == null)
                doc.NumDoc = Erp.Base.Series.AtribuiNumero("S", doc.Tipodoc, doc.Serie, doc.NumDoc);
            base.Actualiza(doc);
        }

        /// <summary>
        /// The body is empty, so this stub prints, previews and writes no file, unlike the ERP's
        /// call, which prints the transfer document.
        /// </summary>
        public void ImprimeDocumento(string sTipoDoc, int iNumDoc, string sFilial, string sSerie, int iCopias, string sImpressora, bool bPrevisualiza, string sFicheiro)
        {
        }
    }
}
