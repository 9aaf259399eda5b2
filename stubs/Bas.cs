// Stand-in for the ERP's API (a host program, not rebuilt): the base module's entities and engines.
namespace BasBE100
{
    using System;
    using StdBE100;

    public class BasBETiposGcp
    {
        public enum vdTipoLinhaEspecial { vdTLEComentario, vdTLEDescontoValor }
        public enum compTipoLinhaEspecial { teObservacoes1 }
    }

    public class BasBEArtigo : StdBERegisto
    {
        public string Artigo { get; set; }
        public string Descricao { get; set; }
        public string UnidadeBase { get; set; }
        public string UnidadeVenda { get; set; }
        public string UnidadeCompra { get; set; }
        public string ArmazemSugestao { get; set; }
        public string LocalizacaoSugestao { get; set; }
        public string TipoArtigo { get; set; }
        public string Iva { get; set; }
        public bool TrataNumerosSerie { get; set; }
        public string FormulaEntradas { get; set; } = "";
        public string FormulaSaidas { get; set; } = "";
        public double PCMedio { get; set; }
        public double PCPadrao { get; set; }
        public double PCUltimo { get; set; }
        public int TipoComponente { get; set; }
        public int TratamentoDim { get; set; }
        public string Dimensao1 { get; set; } = "";
        public string Dimensao2 { get; set; } = "";
        public string Dimensao3 { get; set; } = "";
    }

    public class BasBEArtigoUnidade : StdBERegisto
    {
        public string Artigo { get; set; }
        public string UnidadeOrigem { get; set; }
        public string UnidadeDestino { get; set; }
        public double FactorConversao { get; set; }
    }

    public class BasBECliente : StdBERegisto
    {
        public string Cliente { get; set; }
        public string Nome { get; set; }
        public string NomeFiscal { get; set; }
        public string Morada { get; set; }
        public string Localidade { get; set; }
        public string LocalidadeCodigoPostal { get; set; }
        public string CodigoPostal { get; set; }
        public string Pais { get; set; }
        public string Telefone { get; set; }
        public string Telefone2 { get; set; }
        public string Fax { get; set; }
        public string NumContribuinte { get; set; }
        public string EnderecoWeb { get; set; }
        public string Moeda { get; set; }
        public string CondPag { get; set; }
        public string Vendedor { get; set; }
        public string Zona { get; set; }
        public string LinhaPrecos { get; set; }
        public double Desconto { get; set; }
        public string Observacoes { get; set; }
        public bool ActividadeEmpresarial { get; set; }
        public bool SujeitoRecargo { get; set; }
        public DateTime DataCriacao { get; set; }
        public DateTime DataUltimaActualizacao { get; set; }
        public string TipoMercado { get; set; }
        public int RegimeIvaReembolsos { get; set; }
        public string TipoCredito { get; set; }
        public bool LimiteCredValor { get; set; }
        public double Limitecredito { get; set; }
        public bool LimiteCredIdade { get; set; }
        public int LimiteIdadeSaldo { get; set; }
        public double LimiteValorSaldo { get; set; }
    }

    public class BasBEContacto : StdBERegisto
    {
        public string Contacto { get; set; }
        public string ID { get; set; }
        public string PrimeiroNome { get; set; }
        public string Telefone { get; set; }
        public string Telemovel { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public DateTime DataNascimento { get; set; }
        public BasBELinhasContactoEntidade LinhasEntidade { get; set; } = new BasBELinhasContactoEntidade();
        public BasBELinhasContactoNota LinhasNota { get; set; } = new BasBELinhasContactoNota();
    }

    public class BasBEFornecedor : StdBERegisto
    {
        public string Fornecedor { get; set; }
        public string Nome { get; set; }
        public string Morada { get; set; }
        public string Localidade { get; set; }
        public string LocalidadeCodigoPostal { get; set; }
        public string CodigoPostal { get; set; }
        public string Pais { get; set; }
        public string Telefone { get; set; }
        public string Fax { get; set; }
        public string NumContribuinte { get; set; }
        public string EnderecoWeb { get; set; }
        public string Moeda { get; set; }
        public string CondPag { get; set; }
        public double Desconto { get; set; }
        public string Observacoes { get; set; }
        public DateTime DataCriacao { get; set; }
    }

    public class BasBEIva : StdBERegisto
    {
        public string Iva { get; set; }
        public double Taxa { get; set; }
    }

    public class BasBEMoradaAlternativa : StdBERegisto
    {
        public string TipoEntidade { get; set; }
        public string Entidade { get; set; }
        public string MoradaAlternativa { get; set; }
        public string Morada { get; set; }
        public string Localidade { get; set; }
        public string LocalidadeCodigoPostal { get; set; }
        public string CodigoPostal { get; set; }
        public string Pais { get; set; }
        public string Telefone { get; set; }
    }

    public class BasBEMotivoEstorno : StdBERegisto
    {
        public string Motivo { get; set; }
        public string Descricao { get; set; }
    }

    public class BasBEPais : StdBERegisto
    {
        public string Pais { get; set; }
        public string IntrastatPais { get; set; }
    }

    public class BasBEParametrosGerais : StdBERegisto
    {
        public string CodigoIvaIntracom { get; set; }
        public string IvaReverseCharge { get; set; }
        public string CodigoIvaExterno { get; set; }
        public string CodigoIvaIsento { get; set; }
    }

    public class BasBESerie : StdBERegisto
    {
        public string Modulo { get; set; }
        public string TipoDocumento { get; set; }
        public string Serie { get; set; }
        public int Numerador { get; set; }
        public bool SeriePorDefeito { get; set; }
        public bool Interna { get; set; }
        public string TipoLancamento { get; set; }
    }

    public class BasBETipoArtigo : StdBERegisto
    {
        public string TipoArtigo { get; set; }
        public string TipoLinha { get; set; }
    }

    public class BasBETipoContacto : StdBERegisto
    {
        public string TipoContacto { get; set; }
        public string Descricao { get; set; }
        public bool Clientes { get; set; }
    }

    public class BasBEUnidadeConversao : StdBERegisto
    {
        public string UnidadeOrigem { get; set; }
        public string UnidadeDestino { get; set; }
        public double FactorConversao { get; set; }
    }

    public class BasBEResumoIva : StdBERegisto
    {
        public string ID { get; set; }
        public string Modulo { get; set; }
        public string Filial { get; set; }
        public string Tipodoc { get; set; }
        public string Serie { get; set; }
        public int NumDoc { get; set; }
        public string CodIva { get; set; }
        public double TaxaIva { get; set; }
        public double Incidencia { get; set; }
        public double Valor { get; set; }
    }

    public class BasBEResumoIvas : StdBEColeccao<BasBEResumoIva>
    {
    }

    public class BasBENumeroSerie : StdBERegisto
    {
        public string NumeroSerie { get; set; }
        public string Modulo { get; set; }
    }

    public class BasBENumerosSerie : StdBEColeccao<BasBENumeroSerie>
    {
    }

    public class BasBELinhaContactoNota : StdBERegisto
    {
        public string ID { get; set; }
        public string IDContacto { get; set; }
        public string Resumo { get; set; }
        public string Descricao { get; set; }
        public DateTime DataCriacao { get; set; }
    }

    public class BasBELinhasContactoNota : StdBEColeccao<BasBELinhaContactoNota>
    {
    }

    public class BasBELinhaContactoEntidade : StdBERegisto
    {
        public string IDContacto { get; set; }
        public string TipoEntidade { get; set; }
        public string Entidade { get; set; }
        public string TipoContacto { get; set; }
        public string Cargo { get; set; }
        public string Email { get; set; }
        public string Telefone { get; set; }
        public string Telemovel { get; set; }
        public string CriadoPor { get; set; }
    }

    public class BasBELinhasContactoEntidade : StdBEColeccao<BasBELinhaContactoEntidade>
    {
    }

    public class BasBECargaDescarga : StdBERegisto
    {
        public DateTime DataHoraCarga { get; set; }
        public string MoradaCarga { get; set; }
        public string LocalidadeCarga { get; set; }
        public string CodPostalCarga { get; set; }
        public string CodPostalLocalidadeCarga { get; set; }
        public string PaisCarga { get; set; }
        public DateTime DataHoraDescarga { get; set; }
        public string MoradaEntrega { get; set; }
        public string LocalidadeEntrega { get; set; }
        public string CodPostalEntrega { get; set; }
        public string CodPostalLocalidadeEntrega { get; set; }
        public string PaisEntrega { get; set; }
        public bool UsaMoradaAlternativaEntrega { get; set; }
        public string EntidadeDescarga { get; set; }
        public string MoradaAlternativaEntrega { get; set; }
        public string Matricula { get; set; }
        public string ATDocCodeID { get; set; }
    }
}

namespace IBasBS100
{
    using System;
    using ErpBS100;
    using StdBE100;
    using BasBE100;

    public class BasBS
    {
        public readonly BasBSArtigos Artigos;
        public readonly BasBSArtigosUnidades ArtigosUnidades;
        public readonly BasBSClientes Clientes;
        public readonly BasBSContactos Contactos;
        public readonly BasBSFiliais Filiais;
        public readonly BasBSFornecedores Fornecedores;
        public readonly BasBSIva Iva;
        public readonly BasBSMoradasAlternativas MoradasAlternativas;
        public readonly BasBSMotivosEstorno MotivosEstorno;
        public readonly BasBSPaises Paises;
        public readonly BasBSParametros Parametros;
        public readonly BasBSSeries Series;
        public readonly BasBSTiposArtigo TiposArtigo;
        public readonly BasBSTiposContacto TiposContacto;
        public readonly BasBSUnidadesConversao UnidadesConversao;

        public BasBS(ErpBS erp)
        {
            Artigos = new BasBSArtigos(erp);
            ArtigosUnidades = new BasBSArtigosUnidades(erp);
            Clientes = new BasBSClientes(erp);
            Contactos = new BasBSContactos(erp);
            Filiais = new BasBSFiliais(erp);
            Fornecedores = new BasBSFornecedores(erp);
            Iva = new BasBSIva(erp);
            MoradasAlternativas = new BasBSMoradasAlternativas(erp);
            MotivosEstorno = new BasBSMotivosEstorno(erp);
            Paises = new BasBSPaises(erp);
            Parametros = new BasBSParametros(erp);
            Series = new BasBSSeries(erp);
            TiposArtigo = new BasBSTiposArtigo(erp);
            TiposContacto = new BasBSTiposContacto(erp);
            UnidadesConversao = new BasBSUnidadesConversao(erp);
        }
    }

    public class BasBSArtigos : ErpBSMotor<BasBEArtigo>
    {
        public BasBSArtigos(ErpBS erp) : base(erp, "BasBS.Artigos", r => new object[] { r.Artigo }) { }

        public void CriaLote(string sArtigo, ref string sLote, string sDescricao, DateTime dDataFabrico, DateTime dDataValidade, string sArmazem, string sLocalizacao)
        {
            Erp.Inventario.ArtigosLotes.Actualiza(new InvBE100.InvBEArtigoLote { Artigo = sArtigo, Lote = sLote, Descricao = sDescricao, DataFabrico = dDataFabrico, DataValidade = dDataValidade });
        }

        /// <summary>The factor of one sUnidade in the article's base unit, or 0 when none is stored.</summary>
        private double FactorParaUnidadeBase(string sArtigo, string sUnidade)
        {
            BasBEArtigo artigo = Le(sArtigo);
            if (artigo == null || string.IsNullOrEmpty(sUnidade) || string.Equals(sUnidade, artigo.UnidadeBase, StringComparison.OrdinalIgnoreCase)) return 0;
            BasBEArtigoUnidade unidadeArtigo = Erp.Base.ArtigosUnidades.Edita(sArtigo, sUnidade, artigo.UnidadeBase);
            if (unidadeArtigo != null && unidadeArtigo.FactorConversao != 0) return unidadeArtigo.FactorConversao;
            BasBEUnidadeConversao conversao = Erp.Base.UnidadesConversao.Edita(sUnidade, artigo.UnidadeBase);
            return conversao == null ? 0 : conversao.FactorConversao;
        }

        /// <summary>
        /// This stub ignores bArredonda, iCasasDecimais and dCambio and returns the unrounded
        /// product, unlike the ERP, which uses them to round and convert the price.
        /// </summary>
        public double ConvertePrecoParaUnidade(string sArtigo, string sUnidade, double dPreco, bool bArredonda, int iCasasDecimais, double dCambio)
        {
            double dFactor = FactorParaUnidadeBase(sArtigo, sUnidade);
            return dFactor == 0 ? dPreco : dPreco * dFactor;
        }

        public double ConvertePrecoParaUnidadeBase(string sArtigo, string sUnidade, double dPreco, bool bArredonda, int iCasasDecimais, double dCambio)
        {
            double dFactor = FactorParaUnidadeBase(sArtigo, sUnidade);
            return dFactor == 0 ? dPreco : dPreco / dFactor;
        }
    }

    public class BasBSArtigosUnidades : ErpBSMotor<BasBEArtigoUnidade>
    {
        public BasBSArtigosUnidades(ErpBS erp) : base(erp, "BasBS.ArtigosUnidades", r => new object[] { r.Artigo, r.UnidadeOrigem, r.UnidadeDestino }) { }
    }

    public class BasBSClientes : ErpBSMotor<BasBECliente>
    {
        public BasBSClientes(ErpBS erp) : base(erp, "BasBS.Clientes", r => new object[] { r.Cliente }) { }
    }

    public class BasBSContactos : ErpBSMotor<BasBEContacto>
    {
        public BasBSContactos(ErpBS erp) : base(erp, "BasBS.Contactos", r => new object[] { r.Contacto }) { }

        private BasBEContacto LeID(string sID)
        {
            foreach (BasBEContacto contacto in Todos)
                if (string.Equals(contacto.ID, sID, StringComparison.OrdinalIgnoreCase)) return contacto;
            return null;
        }

        public bool ExisteID(string sID) { return LeID(sID) != null; }

        public BasBEContacto EditaID(string sID)
        {
            return Copia(LeID(sID));
        }

        public new void Actualiza(BasBEContacto contacto)
        {
            if (string.IsNullOrEmpty(contacto.ID)) contacto.ID = Guid.NewGuid().ToString();
            base.Actualiza(contacto);
        }

        /// <summary>Stores the link in the stored contact's LinhasEntidade, replacing the one to the same entity and contact type.</summary>
        public void ActualizaContactoNaEntidade(BasBELinhaContactoEntidade linha)
        {
            BasBEContacto contacto = LeID(linha.IDContacto);
            if (contacto == null) throw new Exception("O contacto " + linha.IDContacto + " não existe.");
            BasBELinhasContactoEntidade linhas = new BasBELinhasContactoEntidade();
            bool bSubstituida = false;
            foreach (BasBELinhaContactoEntidade existente in contacto.LinhasEntidade)
            {
                if (!bSubstituida && MesmaLigacao(existente, linha))
                {
                    linhas.Insere((BasBELinhaContactoEntidade)linha.Clona());
                    bSubstituida = true;
                }
                else linhas.Insere(existente);
            }
            if (!bSubstituida) linhas.Insere((BasBELinhaContactoEntidade)linha.Clona());
            contacto.LinhasEntidade = linhas;
        }

        private static bool MesmaLigacao(BasBELinhaContactoEntidade a, BasBELinhaContactoEntidade b)
        {
            return string.Equals(a.TipoEntidade, b.TipoEntidade, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Entidade, b.Entidade, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.TipoContacto, b.TipoContacto, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class BasBSFiliais
    {
        protected readonly ErpBS Erp;

        public BasBSFiliais(ErpBS erp) { Erp = erp; }

        public string CodigoFilial { get { return "000"; } }
    }

    public class BasBSFornecedores : ErpBSMotor<BasBEFornecedor>
    {
        public BasBSFornecedores(ErpBS erp) : base(erp, "BasBS.Fornecedores", r => new object[] { r.Fornecedor }) { }
    }

    public class BasBSIva : ErpBSMotor<BasBEIva>
    {
        public BasBSIva(ErpBS erp) : base(erp, "BasBS.Iva", r => new object[] { r.Iva }) { }

        public string DaIva(double dTaxa)
        {
            foreach (BasBEIva iva in Todos)
                if (Math.Abs(iva.Taxa - dTaxa) < 0.000001) return iva.Iva;
            return "";
        }
    }

    public class BasBSMoradasAlternativas : ErpBSMotor<BasBEMoradaAlternativa>
    {
        public BasBSMoradasAlternativas(ErpBS erp) : base(erp, "BasBS.MoradasAlternativas", r => new object[] { r.TipoEntidade, r.Entidade, r.MoradaAlternativa }) { }
    }

    public class BasBSMotivosEstorno : ErpBSMotor<BasBEMotivoEstorno>
    {
        public BasBSMotivosEstorno(ErpBS erp) : base(erp, "BasBS.MotivosEstorno", r => new object[] { r.Motivo }) { }
    }

    public class BasBSPaises : ErpBSMotor<BasBEPais>
    {
        public BasBSPaises(ErpBS erp) : base(erp, "BasBS.Paises", r => new object[] { r.Pais }) { }
    }

    public class BasBSParametros : ErpBSMotor<BasBEParametrosGerais>
    {
        public BasBSParametros(ErpBS erp) : base(erp, "BasBS.Parametros", r => new object[] { }) { }

        /// <summary>The company's single parameters record (an empty one until one is stored).</summary>
        public BasBEParametrosGerais Edita()
        {
            BasBEParametrosGerais parametros = Le();
            return parametros == null ? new BasBEParametrosGerais() : (BasBEParametrosGerais)parametros.Clona();
        }
    }

    public class BasBSSeries : ErpBSMotor<BasBESerie>
    {
        public BasBSSeries(ErpBS erp) : base(erp, "BasBS.Series", r => new object[] { r.Modulo, r.TipoDocumento, r.Serie }) { }

        /// <summary>
        /// This stub ignores dData and picks only by module and document type, unlike the ERP,
        /// where a series' validity dates decide which one applies on that date.
        /// </summary>
        public string DaSerieDefeito(string sModulo, string sTipoDoc, DateTime dData)
        {
            string sPrimeira = null;
            foreach (BasBESerie serie in Todos)
            {
                if (!string.Equals(serie.Modulo, sModulo, StringComparison.OrdinalIgnoreCase) || !string.Equals(serie.TipoDocumento, sTipoDoc, StringComparison.OrdinalIgnoreCase)) continue;
                if (serie.SeriePorDefeito) return serie.Serie;
                if (sPrimeira == null) sPrimeira = serie.Serie;
            }
            return sPrimeira ?? "";
        }

        public int ProximoNumero(string sModulo, string sTipoDoc, string sSerie, bool bReserva)
        {
            BasBESerie serie = Le(sModulo, sTipoDoc, sSerie);
            return (serie == null ? 0 : serie.Numerador) + 1;
        }

        public void ActualizaNumerador(string sModulo, string sTipoDoc, string sSerie, int iNumero, DateTime dData)
        {
            BasBESerie serie = Le(sModulo, sTipoDoc, sSerie) ?? new BasBESerie { Modulo = sModulo, TipoDocumento = sTipoDoc, Serie = sSerie };
            serie.Numerador = iNumero;
            Actualiza(serie);
        }

        /// <summary>The number a new document takes (its own, or the next one), moving the numerator up to it.</summary>
        public int AtribuiNumero(string sModulo, string sTipoDoc, string sSerie, int iNumDoc)
        {
            if (iNumDoc <= 0) iNumDoc = ProximoNumero(sModulo, sTipoDoc, sSerie, false);
            if (iNumDoc >= ProximoNumero(sModulo, sTipoDoc, sSerie, false)) ActualizaNumerador(sModulo, sTipoDoc, sSerie, iNumDoc, DateTime.Today);
            return iNumDoc;
        }
    }

    public class BasBSTiposArtigo : ErpBSMotor<BasBETipoArtigo>
    {
        public BasBSTiposArtigo(ErpBS erp) : base(erp, "BasBS.TiposArtigo", r => new object[] { r.TipoArtigo }) { }
    }

    public class BasBSTiposContacto : ErpBSMotor<BasBETipoContacto>
    {
        public BasBSTiposContacto(ErpBS erp) : base(erp, "BasBS.TiposContacto", r => new object[] { r.TipoContacto }) { }
    }

    public class BasBSUnidadesConversao : ErpBSMotor<BasBEUnidadeConversao>
    {
        public BasBSUnidadesConversao(ErpBS erp) : base(erp, "BasBS.UnidadesConversao", r => new object[] { r.UnidadeOrigem, r.UnidadeDestino }) { }
    }
}
