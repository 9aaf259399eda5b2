// Stand-in for the ERP's API (a host program, not rebuilt): the sales module's documents, document types and salesmen.
namespace VndBE100
{
    using System;
    using StdBE100;
    using BasBE100;

    public class VndBEDocumentoVenda : StdBERegisto
    {
        public string Filial { get; set; } = "";
        public string Tipodoc { get; set; } = "";
        public string Serie { get; set; } = "";
        public int NumDoc { get; set; }
        public string ID { get; set; } = "";
        public VndBELinhasDocumentoVenda Linhas { get; set; } = new VndBELinhasDocumentoVenda();
        public BasBEResumoIvas ResumoIva { get; set; } = new BasBEResumoIvas();
        public BasBECargaDescarga CargaDescarga { get; set; } = new BasBECargaDescarga();

        public bool Anulado { get; set; }
        public string MotivoAnulacao { get; set; } = "";
        public string Estado { get; set; } = "";
        public bool CalculoManual { get; set; }
        public DateTime DataDoc { get; set; }
        public bool HoraDefinida { get; set; }
        public DateTime DataVenc { get; set; }
        public string Utilizador { get; set; } = "";
        public string Responsavel { get; set; } = "";

        public string TipoEntidade { get; set; } = "";
        public string Entidade { get; set; } = "";
        public string Nome { get; set; } = "";
        public string Morada { get; set; } = "";
        public string Localidade { get; set; } = "";
        public string CodigoPostal { get; set; } = "";
        public string Pais { get; set; } = "";
        public string NumContribuinte { get; set; } = "";
        public string NomeFac { get; set; } = "";
        public string MoradaFac { get; set; } = "";
        public string LocalidadeFac { get; set; } = "";
        public string CodigoPostalFac { get; set; } = "";
        public string NumContribuinteFac { get; set; } = "";
        public string CondPag { get; set; } = "";
        public string ModoPag { get; set; } = "";
        public string Moeda { get; set; } = "";
        public bool MoedaDaUEM { get; set; }
        public double Cambio { get; set; }
        public double CambioMAlt { get; set; }
        public double CambioMBase { get; set; }
        public double DescEntidade { get; set; }
        public double DescFinanceiro { get; set; }
        public bool TrataIvaCaixa { get; set; }

        public bool UtilizaMoradaAlternativaEntreg { get; set; }
        public string EntidadeDescarga { get; set; } = "";
        public string MoradaAlternativaEntrega { get; set; } = "";
        public string MoradaEntrega { get; set; } = "";
        public string LocalidadeEntrega { get; set; } = "";
        public string CodPostalEntrega { get; set; } = "";
        public string CodPostalLocalidadeEntrega { get; set; } = "";
        public string LocalCarga { get; set; } = "";
        public DateTime DataHoraCarga { get; set; }
        public string Matricula { get; set; } = "";

        public string Observacoes { get; set; } = "";
        public string Referencia { get; set; } = "";
        public string Requisicao { get; set; } = "";
        public string Assinatura { get; set; } = "";
        public string VersaoAssinatura { get; set; } = "";
        public string Certificado { get; set; } = "";
        public string DE_IL { get; set; } = "";
        public string RefTipoDocOrig { get; set; } = "";
        public string RefSerieDocOrig { get; set; } = "";
        public string RefDocOrig { get; set; } = "";
        public string MotivoEmissao { get; set; } = "";
        public string DescricaoMotivoEmissao { get; set; } = "";

        public double TotalMerc { get; set; }
        public double TotalDesc { get; set; }
        public double TotalIva { get; set; }
        public double TotalIEC { get; set; }
        public double TotalEcotaxa { get; set; }
        public double TotalOutros { get; set; }
        public double TotalDocumento { get; set; }
    }

    public class VndBELinhaDocumentoVenda : StdBERegisto
    {
        public string IdLinha { get; set; } = "";
        public string IdLinhaOrigemCopia { get; set; } = "";
        public string TipoLinha { get; set; } = "";
        public string Artigo { get; set; } = "";
        public string Descricao { get; set; } = "";
        public double Quantidade { get; set; }
        public double QuantSatisfeita { get; set; }
        public double QuantReservada { get; set; }
        public double QuantFormula { get; set; }
        public string Unidade { get; set; } = "";
        public double FactorConv { get; set; }
        public string Armazem { get; set; } = "";
        public string Localizacao { get; set; } = "";
        public string Lote { get; set; } = "";
        public BasBENumerosSerie NumerosSerie { get; set; } = new BasBENumerosSerie();
        public DateTime DataStock { get; set; }
        public DateTime DataEntrega { get; set; }
        public string Vendedor { get; set; } = "";
        public double Comissao { get; set; }
        public string ProcessoID { get; set; } = "";

        public double PrecUnit { get; set; }
        public double PrecoLiquido { get; set; }
        public double Desconto1 { get; set; }
        public double Desconto2 { get; set; }
        public double Desconto3 { get; set; }
        public double DescontoComercial { get; set; }
        public double ValorLiquidoDesconto { get; set; }
        public double IvaValorDesconto { get; set; }
        public string CodIva { get; set; } = "";
        public double TaxaIva { get; set; }
        public string CodIvaIEC { get; set; } = "";
        public double TaxaIvaIEC { get; set; }
        public double ValorIEC { get; set; }
        public string CodIvaEcotaxa { get; set; } = "";
        public double TaxaIvaEcotaxa { get; set; }
        public double Ecotaxa { get; set; }

        public double BaseIncidencia { get; set; }
        public double BaseCalculoIncidencia { get; set; }
        public double TotalIliquido { get; set; }
        public double TotalDA { get; set; }
        public double TotalDC { get; set; }
        public double TotalDF { get; set; }
        public double TotalIva { get; set; }
        public double TotalIEC { get; set; }
        public double TotalEcotaxa { get; set; }
    }

    public class VndBELinhasDocumentoVenda : StdBEColeccao<VndBELinhaDocumentoVenda>
    {
    }

    public class VndBETabVenda : StdBERegisto
    {
        public string Documento { get; set; } = "";
        public string SAFTTipoDocumento { get; set; } = "";
        public string DocTesAGerar { get; set; } = "";
        public string DocumentoLiqAGerar { get; set; } = "";
    }

    public class VndBEVendedor : StdBERegisto
    {
        public string Vendedor { get; set; } = "";
        public double Comissao { get; set; }
    }
}

namespace IVndBS100
{
    using System;
    using ErpBS100;
    using StdBE100;
    using BasBE100;
    using VndBE100;

    public class VndBS
    {
        public readonly VndBSDocumentos Documentos;
        public readonly VndBSTabVendas TabVendas;
        public readonly VndBSVendedores Vendedores;

        public VndBS(ErpBS erp)
        {
            Documentos = new VndBSDocumentos(erp);
            TabVendas = new VndBSTabVendas(erp);
            Vendedores = new VndBSVendedores(erp);
        }
    }

    public class VndBSDocumentos : ErpBSMotor<VndBEDocumentoVenda>
    {
        public VndBSDocumentos(ErpBS erp) : base(erp, "VndBS.Documentos", r => new object[] { r.Filial, r.Tipodoc, r.Serie, r.NumDoc }) { }

        /// <summary>A new document takes its number from the series; empty IDs get a new GUID.</summary>
        public new void Actualiza(VndBEDocumentoVenda doc)
        {
            if (!Existe(doc.Filial, doc.Tipodoc, doc.Serie, doc.NumDoc))
                doc.NumDoc = Erp.Base.Series.AtribuiNumero("V", doc.Tipodoc, doc.Serie, doc.NumDoc);
            if (string.IsNullOrEmpty(doc.ID))
                doc.ID = Guid.NewGuid().ToString();
            foreach (VndBELinhaDocumentoVenda linha in doc.Linhas)
                if (string.IsNullOrEmpty(linha.IdLinha))
                    linha.IdLinha = Guid.NewGuid().ToString();
            base.Actualiza(doc);
        }

        public void AnulaDocumento(string sFilial, string sTipoDoc, string sSerie, int iNumDoc, string sMotivo)
        {
            VndBEDocumentoVenda doc = Le(sFilial, sTipoDoc, sSerie, iNumDoc);
            if (doc == null)
                throw new Exception("O documento " + sTipoDoc + " " + sSerie + "/" + iNumDoc + " não existe.");
            doc.Anulado = true;
            doc.MotivoAnulacao = sMotivo ?? "";
        }

        /// <summary>
        /// In this stub the line gets only the item, description, unit, quantity, warehouse,
        /// location, lot, unit price and first discount. The quantity variables, the four other
        /// values, bMantemPreco and bIvaIncluido are ignored, the ref arguments come back
        /// unchanged, and no tax or line value is set. The ERP's own method also works out the
        /// line's prices, taxes and values.
        /// </summary>
        public void AdicionaLinha(VndBEDocumentoVenda doc, string sArtigo, ref double dQuantidade, ref string sArmazem, ref string sLocalizacao,
            double dPrecUnit, double dDesconto, string sLote, double dQtdVarA, double dQtdVarB, double dQtdVarC,
            double dOutro1, double dOutro2, double dOutro3, double dOutro4, bool bMantemPreco, bool bIvaIncluido)
        {
            BasBEArtigo artigo = Erp.Base.Artigos.Edita(sArtigo);
            if (artigo == null)
                throw new Exception("O artigo " + sArtigo + " não existe.");

            VndBELinhaDocumentoVenda linha = new VndBELinhaDocumentoVenda();
            linha.IdLinha = Guid.NewGuid().ToString();
            linha.TipoLinha = "10";
            linha.Artigo = sArtigo;
            linha.Descricao = artigo.Descricao ?? "";
            linha.Unidade = string.IsNullOrEmpty(artigo.UnidadeVenda) ? (artigo.UnidadeBase ?? "") : artigo.UnidadeVenda;
            linha.FactorConv = 1;
            linha.Quantidade = dQuantidade;
            linha.Armazem = sArmazem ?? "";
            linha.Localizacao = sLocalizacao ?? "";
            linha.Lote = sLote ?? "";
            linha.PrecUnit = dPrecUnit;
            linha.Desconto1 = dDesconto;
            doc.Linhas.Insere(linha);
        }

        public void AdicionaLinhaTransformada(VndBEDocumentoVenda doc, string sTipoDocOrig, int iNumDocOrig, int iNumLinhaOrig, ref string sFilialOrig, ref string sSerieOrig, double dQuantidade)
        {
            VndBEDocumentoVenda origem = Le(sFilialOrig, sTipoDocOrig, sSerieOrig, iNumDocOrig);
            if (origem == null)
                throw new Exception("O documento de origem " + sTipoDocOrig + " " + sSerieOrig + "/" + iNumDocOrig + " não existe.");
            if (iNumLinhaOrig < 1 || iNumLinhaOrig > origem.Linhas.NumItens)
                throw new Exception("A linha " + iNumLinhaOrig + " do documento de origem não existe.");

            VndBELinhaDocumentoVenda linhaOrig = origem.Linhas.GetEdita(iNumLinhaOrig);
            VndBELinhaDocumentoVenda linha = (VndBELinhaDocumentoVenda)linhaOrig.Clona();
            linha.IdLinha = Guid.NewGuid().ToString();
            linha.IdLinhaOrigemCopia = linhaOrig.IdLinha;
            linha.Quantidade = dQuantidade;
            linha.QuantSatisfeita = 0;
            doc.Linhas.Insere(linha);
        }

        public void AdicionaLinhaEspecial(VndBEDocumentoVenda doc, BasBETiposGcp.vdTipoLinhaEspecial tipoLinha, double dValor, string sDescricao)
        {
            VndBELinhaDocumentoVenda linha = new VndBELinhaDocumentoVenda();
            linha.IdLinha = Guid.NewGuid().ToString();
            linha.Descricao = sDescricao ?? "";
            if (tipoLinha == BasBETiposGcp.vdTipoLinhaEspecial.vdTLEDescontoValor)
            {
                linha.TipoLinha = "40";
                linha.Quantidade = 1;
                linha.PrecUnit = dValor;
                linha.TotalIliquido = dValor;
            }
            else
                linha.TipoLinha = "60";
            doc.Linhas.Insere(linha);
        }

        /// <summary>Leaves the lines as they are; fills the header totals still at zero from them.</summary>
        public void CalculaValoresTotais(VndBEDocumentoVenda doc)
        {
            double dMerc = 0, dDesc = 0, dIva = 0, dOutros = 0;
            foreach (VndBELinhaDocumentoVenda linha in doc.Linhas)
            {
                double dIliquido = linha.TotalIliquido != 0 ? linha.TotalIliquido : linha.Quantidade * linha.PrecUnit;
                if (linha.TipoLinha == "60")
                    continue;
                if (linha.TipoLinha == "40")
                    dDesc += Math.Abs(dIliquido);
                else
                {
                    dMerc += dIliquido;
                    dDesc += linha.TotalDA + linha.TotalDC + linha.TotalDF;
                }
                dIva += linha.TotalIva;
                dOutros += linha.TotalIEC + linha.TotalEcotaxa;
            }

            // In this stub a header total that is already non-zero is kept, TotalOutros is never
            // set and no line is recalculated, unlike the ERP's method, which recalculates the
            // document's values.
            if (doc.TotalMerc == 0) doc.TotalMerc = dMerc;
            if (doc.TotalDesc == 0) doc.TotalDesc = dDesc;
            if (doc.TotalIva == 0) doc.TotalIva = dIva;
            if (doc.TotalDocumento == 0) doc.TotalDocumento = dMerc - dDesc + dIva + dOutros;
        }

        /// <summary>Fills the empty entity fields of a customer's document from the stored customer.</summary>
        public void PreencheDadosRelacionados(VndBEDocumentoVenda doc)
        {
            if (doc.TipoEntidade != "C" || string.IsNullOrEmpty(doc.Entidade))
                return;
            BasBECliente cliente = Erp.Base.Clientes.Edita(doc.Entidade);
            if (cliente == null)
                return;

            if (string.IsNullOrEmpty(doc.Nome)) doc.Nome = cliente.Nome ?? "";
            if (string.IsNullOrEmpty(doc.Morada)) doc.Morada = cliente.Morada ?? "";
            if (string.IsNullOrEmpty(doc.Localidade)) doc.Localidade = cliente.Localidade ?? "";
            if (string.IsNullOrEmpty(doc.CodigoPostal)) doc.CodigoPostal = cliente.CodigoPostal ?? "";
            if (string.IsNullOrEmpty(doc.Pais)) doc.Pais = cliente.Pais ?? "";
            if (string.IsNullOrEmpty(doc.NumContribuinte)) doc.NumContribuinte = cliente.NumContribuinte ?? "";
            if (string.IsNullOrEmpty(doc.CondPag)) doc.CondPag = cliente.CondPag ?? "";
            if (string.IsNullOrEmpty(doc.Moeda)) doc.Moeda = string.IsNullOrEmpty(cliente.Moeda) ? Erp.Contexto.MoedaBase : cliente.Moeda;
        }

        /// <summary>
        /// In this stub nothing is printed or previewed and true comes back for any arguments,
        /// whereas the ERP's method prints the document or shows its preview.
        /// </summary>
        public bool ImprimeDocumento(string sTipoDoc, string sSerie, int iNumDoc, string sFilial, int iNumVias, string sImpressora, bool bPrevisualiza, string sFicheiro, int iModo)
        {
            return true;
        }
    }

    public class VndBSTabVendas : ErpBSMotor<VndBETabVenda>
    {
        public VndBSTabVendas(ErpBS erp) : base(erp, "VndBS.TabVendas", r => new object[] { r.Documento }) { }

        /// <summary>The sales document types are the query table DocumentosVenda too: its row is written with the type.</summary>
        public new void Actualiza(VndBETabVenda tabVenda)
        {
            base.Actualiza(tabVenda);
            Erp.Empresa.ExecutaSql("DELETE FROM DocumentosVenda WHERE Documento = @documento; INSERT INTO DocumentosVenda (Documento, SAFTTipoDocumento) VALUES (@documento, @saft)",
                ("@documento", tabVenda.Documento), ("@saft", tabVenda.SAFTTipoDocumento));
        }
    }

    public class VndBSVendedores : ErpBSMotor<VndBEVendedor>
    {
        public VndBSVendedores(ErpBS erp) : base(erp, "VndBS.Vendedores", r => new object[] { r.Vendedor }) { }
    }
}
