// Stand-in for the ERP's API (a host program, not rebuilt): the purchases module's documents.
namespace CmpBE100
{
    using System;
    using StdBE100;
    using BasBE100;

    public class CmpBEDocumentoCompra : StdBERegisto
    {
        public string Filial { get; set; }
        public string Tipodoc { get; set; }
        public string Serie { get; set; }
        public int NumDoc { get; set; }
        public string TipoEntidade { get; set; }
        public string Entidade { get; set; }
        public string Nome { get; set; }
        public string Morada { get; set; }
        public string Localidade { get; set; }
        public string CodigoPostal { get; set; }
        public string NumContribuinte { get; set; }
        public string CondPag { get; set; }
        public DateTime DataDoc { get; set; }
        public DateTime DataVenc { get; set; }
        public string NumDocExterno { get; set; }
        public string Observacoes { get; set; }
        public string Estado { get; set; }
        public bool UtilizaMoradaAlternativaEntrega { get; set; }
        public string EntidadeDescarga { get; set; }
        public string MoradaAlternativaEntrega { get; set; }
        public string MoradaEntrega { get; set; }
        public string LocalidadeEntrega { get; set; }
        public string CodPostalEntrega { get; set; }
        public string CodPostalLocalidadeEntrega { get; set; }
        public string LocalCarga { get; set; }
        public DateTime DataHoraCarga { get; set; }
        public string Matricula { get; set; }
        public BasBECargaDescarga CargaDescarga { get; set; } = new BasBECargaDescarga();
        public bool TrataIvaCaixa { get; set; }
        public string Assinatura { get; set; }
        public string VersaoAssinatura { get; set; }
        public string Certificado { get; set; }
        public string DE_IL { get; set; }
        public string RefDocOrig { get; set; }
        public bool Anulado { get; set; }
        public string MotivoAnulacao { get; set; }
        public CmpBELinhasDocumentoCompra Linhas { get; set; } = new CmpBELinhasDocumentoCompra();
    }

    public class CmpBELinhaDocumentoCompra : StdBERegisto
    {
        public string IdLinha { get; set; }
        public string TipoLinha { get; set; }
        public string Artigo { get; set; }
        public string Descricao { get; set; }
        public double Quantidade { get; set; }
        public double QuantFormula { get; set; }
        public string Unidade { get; set; }
        public double FactorConv { get; set; }
        public string Armazem { get; set; }
        public string Localizacao { get; set; }
        public string Lote { get; set; }
        public BasBENumerosSerie NumerosSerie { get; set; } = new BasBENumerosSerie();
        public double PrecUnit { get; set; }
        public double Desconto1 { get; set; }
        public double Desconto2 { get; set; }
        public double Desconto3 { get; set; }
        public double TaxaIva { get; set; }
        public string CodIva { get; set; }
        public double VariavelA { get; set; }
        public double VariavelB { get; set; }
        public double VariavelC { get; set; }
        public DateTime DataEntrega { get; set; }
    }

    public class CmpBELinhasDocumentoCompra : StdBEColeccao<CmpBELinhaDocumentoCompra>
    {
    }
}

namespace ICmpBS100
{
    using System;
    using ErpBS100;
    using StdBE100;
    using BasBE100;
    using CmpBE100;

    public class CmpBS
    {
        public readonly CmpBSDocumentos Documentos;

        public CmpBS(ErpBS erp)
        {
            Documentos = new CmpBSDocumentos(erp);
        }
    }

    public class CmpBSDocumentos : ErpBSMotor<CmpBEDocumentoCompra>
    {
        public CmpBSDocumentos(ErpBS erp) : base(erp, "CmpBS.Documentos", r => new object[] { r.Filial, r.Tipodoc, r.Serie, r.NumDoc }) { }

        public new void Actualiza(CmpBEDocumentoCompra doc)
        {
            if (string.IsNullOrEmpty(doc.Filial)) doc.Filial = Erp.Base.Filiais.CodigoFilial;
            CmpBEDocumentoCompra guardado = Le(doc.Filial, doc.Tipodoc, doc.Serie, doc.NumDoc);
            if (guardado == null)
                doc.NumDoc = Erp.Base.Series.AtribuiNumero("C", doc.Tipodoc, doc.Serie, doc.NumDoc);
            else if (guardado.Anulado)
            {
                // Only AnulaDocumento cancels: saving a stored document keeps its cancellation.
                doc.Anulado = true;
                doc.MotivoAnulacao = guardado.MotivoAnulacao;
            }
            base.Actualiza(doc);
        }

        public void AnulaDocumento(string sFilial, string sTipoDoc, string sSerie, int iNumDoc, string sMotivo)
        {
            CmpBEDocumentoCompra doc = Le(sFilial, sTipoDoc, sSerie, iNumDoc);
            if (doc == null) throw new Exception("O documento " + sTipoDoc + " " + sSerie + "/" + iNumDoc + " não existe.");
            doc.Anulado = true;
            doc.MotivoAnulacao = sMotivo;
        }

        public void PreencheDadosRelacionados(CmpBEDocumentoCompra doc)
        {
            BasBEFornecedor fornecedor = Erp.Base.Fornecedores.Edita(doc.Entidade);
            if (fornecedor == null) return;
            doc.Nome = fornecedor.Nome;
            doc.Morada = fornecedor.Morada;
            doc.Localidade = fornecedor.Localidade;
            doc.CodigoPostal = fornecedor.CodigoPostal;
            doc.NumContribuinte = fornecedor.NumContribuinte;
            doc.CondPag = fornecedor.CondPag;
        }

        /// <summary>
        /// This stub's line ignores dReservado1 to dReservado4, bBloqPrecUnit and bIvaIncluido,
        /// leaves TaxaIva and CodIva unset, fixes FactorConv at 1 and never writes back
        /// dQuantidade, sArmazem or sLocalizacao, whereas the ERP's call fills the line's VAT and
        /// defaults from the item.
        /// </summary>
        public void AdicionaLinha(CmpBEDocumentoCompra doc, string sArtigo, ref double dQuantidade, ref string sArmazem, ref string sLocalizacao,
            double dPrecUnit, double dDesconto, string sLote, double dVariavelA, double dVariavelB, double dVariavelC,
            double dReservado1, double dReservado2, double dReservado3, double dReservado4, bool bBloqPrecUnit, bool bIvaIncluido)
        {
            BasBEArtigo artigo = Erp.Base.Artigos.Edita(sArtigo);
            if (artigo == null) throw new Exception("O artigo " + sArtigo + " não existe.");
            CmpBELinhaDocumentoCompra linha = new CmpBELinhaDocumentoCompra();
            linha.IdLinha = Guid.NewGuid().ToString();
            linha.TipoLinha = "10";
            linha.Artigo = sArtigo;
            linha.Descricao = artigo.Descricao;
            linha.Unidade = artigo.UnidadeCompra;
            linha.FactorConv = 1;
            linha.Quantidade = dQuantidade;
            linha.Armazem = sArmazem;
            linha.Localizacao = sLocalizacao;
            linha.PrecUnit = dPrecUnit;
            linha.Desconto1 = dDesconto;
            linha.Lote = sLote;
            linha.VariavelA = dVariavelA;
            linha.VariavelB = dVariavelB;
            linha.VariavelC = dVariavelC;
            doc.Linhas.Insere(linha);
        }

        public void AdicionaLinhaTransformada(CmpBEDocumentoCompra doc, string sTipoDocOrigem, int iNumDocOrigem, int iNumLinhaOrigem, ref string sFilialOrigem, ref string sSerieOrigem, double dQuantidade)
        {
            CmpBEDocumentoCompra origem = Le(sFilialOrigem, sTipoDocOrigem, sSerieOrigem, iNumDocOrigem);
            if (origem == null) throw new Exception("O documento de origem " + sTipoDocOrigem + " " + sSerieOrigem + "/" + iNumDocOrigem + " não existe.");
            if (iNumLinhaOrigem < 1 || iNumLinhaOrigem > origem.Linhas.NumItens) throw new Exception("A linha " + iNumLinhaOrigem + " do documento de origem não existe.");
            CmpBELinhaDocumentoCompra linha = (CmpBELinhaDocumentoCompra)origem.Linhas.GetEdita(iNumLinhaOrigem).Clona();
            linha.IdLinha = Guid.NewGuid().ToString();
            linha.Quantidade = dQuantidade;
            doc.Linhas.Insere(linha);
        }

        /// <summary>
        /// This stub ignores tipoLinha and dValor: every special line gets TipoLinha "60", a new
        /// IdLinha and the description, whereas the ERP's call takes the line's type from
        /// tipoLinha.
        /// </summary>
        public void AdicionaLinhaEspecial(CmpBEDocumentoCompra doc, BasBETiposGcp.compTipoLinhaEspecial tipoLinha, double dValor, string sDescricao)
        {
            CmpBELinhaDocumentoCompra linha = new CmpBELinhaDocumentoCompra();
            linha.IdLinha = Guid.NewGuid().ToString();
            linha.TipoLinha = "60";
            linha.Descricao = sDescricao;
            doc.Linhas.Insere(linha);
        }

        /// <summary>
        /// The body is empty, so this stub prints and previews nothing, unlike the ERP's call,
        /// which prints the document.
        /// </summary>
        public void ImprimeDocumento(string sTipoDoc, string sSerie, int iNumDoc, string sFilial)
        {
        }
    }
}
