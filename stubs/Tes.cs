// Stand-in for the ERP's API (a host program, not rebuilt): the treasury module's accounts, movement types, documents and parameters.
namespace TesBE100
{
    using System;
    using StdBE100;

    public class TesBEContaBancaria : StdBERegisto
    {
        public string Conta { get; set; }
    }

    public class TesBEDocumentoTesouraria : StdBERegisto
    {
        public string Filial { get; set; }
        public string Tipodoc { get; set; }
        public string Serie { get; set; }
        public int NumDoc { get; set; }
        public DateTime Data { get; set; }
        public string TipoEntidade { get; set; }
        public string Entidade { get; set; }
        public string Moeda { get; set; }
        public bool MoedaUEM { get; set; }
        public double Cambio { get; set; }
        public double CambioMAlt { get; set; }
        public double CambioMBase { get; set; }
        public string ModuloOrigem { get; set; }
        public string IdDocOrigem { get; set; }
        public double TotalDebito { get; set; }
        public double ValorMovimento { get; set; }
        public string Observacoes { get; set; }
        public string TipoLancamento { get; set; }
        public TesBELinhasDocTesouraria Linhas { get; set; } = new TesBELinhasDocTesouraria();
    }

    public class TesBEParametros : StdBERegisto
    {
        public string LancRapidoBancosDocTes { get; set; } = "";
        public string ContaCaixaSugestao { get; set; } = "";
        public string ContaOrdemSugestao { get; set; } = "";
    }

    public class TesBETabBanco : StdBERegisto
    {
        public string Movim { get; set; }
        public string Descricao { get; set; } = "";
        public int NumDias { get; set; }
        public string TipoMv { get; set; } = "";
        public bool Numerario { get; set; }
        public bool Cheque { get; set; }
        public bool CartaoCredito { get; set; }
        public bool Outro { get; set; }
    }

    public class TesBELinhaDocTesouraria : StdBERegisto
    {
        public string MovimentoBancario { get; set; }
        public string Conta { get; set; }
        public string Moeda { get; set; }
        public string TipoEntidade { get; set; }
        public string Entidade { get; set; }
        public string Descricao { get; set; }
        public string Natureza { get; set; }
        public double Debito { get; set; }
        public double Credito { get; set; }
        public double Cambio { get; set; }
        public double CambioMAlt { get; set; }
        public double CambioMBase { get; set; }
        public DateTime DataMovimento { get; set; }
        public DateTime DataValor { get; set; }
        public bool PreDatado { get; set; }
        public string BalcaoCheque { get; set; }
        public string Numero { get; set; }
    }

    public class TesBELinhasDocTesouraria : StdBEColeccao<TesBELinhaDocTesouraria>
    {
    }
}

namespace ITesBS100
{
    using System;
    using ErpBS100;
    using StdBE100;
    using TesBE100;

    public class TesBS
    {
        public readonly TesBSContasBancarias ContasBancarias;
        public readonly TesBSDocumentos Documentos;
        public readonly TesBSParametros Parametros;
        public readonly TesBSTabBancos TabBancos;

        public TesBS(ErpBS erp)
        {
            ContasBancarias = new TesBSContasBancarias(erp);
            Documentos = new TesBSDocumentos(erp);
            Parametros = new TesBSParametros(erp);
            TabBancos = new TesBSTabBancos(erp);
        }
    }

    public class TesBSContasBancarias : ErpBSMotor<TesBEContaBancaria>
    {
        public TesBSContasBancarias(ErpBS erp) : base(erp, "TesBS.ContasBancarias", r => new object[] { r.Conta }) { }
    }

    public class TesBSDocumentos : ErpBSMotor<TesBEDocumentoTesouraria>
    {
        public TesBSDocumentos(ErpBS erp) : base(erp, "TesBS.Documentos", r => new object[] { r.Filial, r.Tipodoc, r.Serie, r.NumDoc }) { }

        /// <summary>Appends a line at the end; an empty description and the value date come from the movement type.</summary>
        public void AdicionaLinha(TesBEDocumentoTesouraria oDoc, string sMovim, string sConta, string sMoeda, double dValor, string sTipoEntidade, string sEntidade, string sBancoCheque, string sDescricao, bool bPreDatado)
        {
            TesBETabBanco oMovim = Erp.Tesouraria.TabBancos.Edita(sMovim);
            TesBELinhaDocTesouraria oLinha = new TesBELinhaDocTesouraria();
            oLinha.MovimentoBancario = sMovim;
            oLinha.Conta = sConta;
            oLinha.Moeda = sMoeda;
            oLinha.TipoEntidade = sTipoEntidade;
            oLinha.Entidade = sEntidade;
            oLinha.BalcaoCheque = sBancoCheque;
            oLinha.PreDatado = bPreDatado;
            oLinha.Descricao = string.IsNullOrEmpty(sDescricao) && oMovim != null ? oMovim.Descricao : sDescricao;
            oLinha.Natureza = oMovim != null ? oMovim.TipoMv : "";
            if (oLinha.Natureza == "C")
                oLinha.Credito = dValor;
            else
                oLinha.Debito = dValor;
            oLinha.DataMovimento = oDoc.Data;
            oLinha.DataValor = oDoc.Data.AddDays(oMovim != null ? oMovim.NumDias : 0);
            oDoc.Linhas.Insere(oLinha);
        }

        /// <summary>
        /// This stub always returns true and leaves sMsg untouched, unlike Primavera, whose
        /// ValidaActualizacao checks the document and reports what fails in sMsg.
        /// </summary>
        public bool ValidaActualizacao(TesBEDocumentoTesouraria oDoc, ref string sMsg)
        {
            return true;
        }

        public new void Actualiza(TesBEDocumentoTesouraria oDoc)
        {
            if (Le(oDoc.Filial, oDoc.Tipodoc, oDoc.Serie, oDoc.NumDoc) == null)
                oDoc.NumDoc = Erp.Base.Series.AtribuiNumero("B", oDoc.Tipodoc, oDoc.Serie, oDoc.NumDoc);
            base.Actualiza(oDoc);
        }

        public void Actualiza(TesBEDocumentoTesouraria oDoc, string sMsg)
        {
            Actualiza(oDoc);
        }
    }

    public class TesBSParametros : ErpBSMotor<TesBEParametros>
    {
        public TesBSParametros(ErpBS erp) : base(erp, "TesBS.Parametros", r => new object[] { }) { }

        /// <summary>The company's treasury parameters (empty ones until a test stores them).</summary>
        public TesBEParametros Edita()
        {
            TesBEParametros oParametros = Le();
            return oParametros == null ? new TesBEParametros() : (TesBEParametros)oParametros.Clona();
        }
    }

    public class TesBSTabBancos : ErpBSMotor<TesBETabBanco>
    {
        public TesBSTabBancos(ErpBS erp) : base(erp, "TesBS.TabBancos", r => new object[] { r.Movim }) { }
    }
}
