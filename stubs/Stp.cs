// Stand-in for the ERP's API (a host program, not rebuilt): the technical services module's processes, equipment, interventions and attachments.
namespace StpBE100
{
    using System;
    using StdBE100;

    public class StpBETipos
    {
        public enum StpEstadoFacturacaoLinha { EmAberto, Facturado, Garantia, ExtraGarantiaCliente }
    }

    public class StpBEAnexo : StdBERegisto
    {
        public string ID { get; set; }
        public string ProcessoID { get; set; }
        public short NumLinha { get; set; }
        public string Data { get; set; }
        public string Ficheiro { get; set; }
        public string Login { get; set; }
        public bool Gravado { get; set; }
    }

    public class StpBEAnexos : StdBEColeccao<StpBEAnexo>
    {
    }

    public class StpBEIntervencao : StdBERegisto
    {
        public string ID { get; set; }
        public string ProcessoID { get; set; }
        public int NumIntervencao { get; set; }
        public string TipoIntervencao { get; set; }
        public string Tecnico { get; set; }
        public string Estado { get; set; }
        public string EstadoAnt { get; set; }
        public string Seccao { get; set; }
        public DateTime DataHoraInicio { get; set; }
        public DateTime DataHoraFim { get; set; }
        public string DescricaoResposta { get; set; }
        public short Duracao { get; set; }
        public short DuracaoReal { get; set; }
        public string Moeda { get; set; }
        public bool MoedaDaUEM { get; set; }
        public double Cambio { get; set; }
        public int Facturado { get; set; }
        public StdBETipos.EnumEstadoRegisto EstadoRegisto { get; set; }
        public StdBEColeccao<StpBEArtigoIntervencao> ArtigosIntervencao { get; set; } = new StdBEColeccao<StpBEArtigoIntervencao>();
    }

    public class StpBEArtigoIntervencao : StdBERegisto
    {
        public string ID { get; set; }
        public string IntervencaoID { get; set; }
        public short NumLinha { get; set; }
        public string TipoLinha { get; set; }
        public string Artigo { get; set; }
        public string Descricao { get; set; }
        public string Unidade { get; set; }
        public double QtdeCliente { get; set; }
        public double PrecoCliente { get; set; }
        public double DescontoCliente { get; set; }
        public double QtdeCusto { get; set; }
        public double PrecoCusto { get; set; }
        public string Armazem { get; set; }
        public string Localizacao { get; set; }
        public string Lote { get; set; }
        public StpBETipos.StpEstadoFacturacaoLinha EstadoFacturacao { get; set; }
        public string CabecDocID { get; set; }
        public string LinhaStkID { get; set; }
        public StdBEColeccao<StpBEArtigoIntervNumSerie> ArtigoIntervNumsSerie { get; set; } = new StdBEColeccao<StpBEArtigoIntervNumSerie>();
    }

    public class StpBEArtigoIntervNumSerie : StdBERegisto
    {
        public string ID { get; set; }
        public string ArtigoIntervencaoID { get; set; }
        public string Artigo { get; set; }
        public string Armazem { get; set; }
        public string Lote { get; set; }
        public string NumSerie { get; set; }
    }

    public class StpBEObjecto : StdBERegisto
    {
        public string Objecto { get; set; }
        public string ID { get; set; }
        public string Descricao { get; set; }
        public string NumSerie { get; set; }
        public string Marca { get; set; }
        public string Modelo { get; set; }
        public string Cliente { get; set; }
        public DateTime UltimaManut { get; set; }
        public DateTime ProximaManut { get; set; }
        public DateTime InstData { get; set; }
        public string InstContacto { get; set; }
        public string InstMorada { get; set; }
        public string InstLocal { get; set; }
        public string InstCPostal { get; set; }
        public string InstTelefone { get; set; }
        public string InstTecnico { get; set; }
    }

    public class StpBEParametros : StdBERegisto
    {
        public string SeccaoPorDefeito { get; set; }
        public string OrigemPorDefeito { get; set; }
        public string PrioridadePorDefeito { get; set; }
        public string ProblemaPorDefeito { get; set; }
    }

    public class StpBEProcesso : StdBERegisto
    {
        public string ID { get; set; }
        public string Filial { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int NumProcesso { get; set; }
        public string ObjectoID { get; set; }
        public string DescricaoObjecto { get; set; }
        public string Cliente { get; set; }
        public string TipoProcesso { get; set; }
        public string Seccao { get; set; }
        public string Origem { get; set; }
        public string Prioridade { get; set; }
        public string Tecnico { get; set; }
        public string Estado { get; set; }
        public bool Fechado { get; set; }
        public DateTime DataHoraAbertura { get; set; }
        public DateTime DataHoraFimPrevista { get; set; }
        public DateTime DataHoraFecho { get; set; }
        public string DescricaoProblema { get; set; }
        public string Observacoes { get; set; }
    }

    public class StpBETecnico : StdBERegisto
    {
        public string Tecnico { get; set; }
        public double HoraCusto { get; set; }
    }

    public class StpBETipoIntervencao : StdBERegisto
    {
        public string TipoIntervencao { get; set; }
        public string ServicoBase { get; set; }
    }
}

namespace IStpBS100
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using ErpBS100;
    using StdBE100;
    using StpBE100;

    public class StpBS
    {
        public readonly StpBSAnexos Anexos;
        public readonly StpBSIntervencoes Intervencoes;
        public readonly StpBSObjectos Objectos;
        public readonly StpBSParametros Parametros;
        public readonly StpBSProcessos Processos;
        public readonly StpBSRegras Regras;
        public readonly StpBSTecnicos Tecnicos;
        public readonly StpBSTiposIntervencao TiposIntervencao;

        public StpBS(ErpBS erp)
        {
            Anexos = new StpBSAnexos(erp);
            Intervencoes = new StpBSIntervencoes(erp);
            Objectos = new StpBSObjectos(erp);
            Parametros = new StpBSParametros(erp);
            Processos = new StpBSProcessos(erp);
            Regras = new StpBSRegras(erp);
            Tecnicos = new StpBSTecnicos(erp);
            TiposIntervencao = new StpBSTiposIntervencao(erp);
        }
    }

    /// <summary>A process's attachments, one record per attachment line.</summary>
    public class StpBSAnexos : ErpBSMotor<StpBEAnexo>
    {
        public StpBSAnexos(ErpBS erp) : base(erp, "StpBS.Anexos", r => new object[] { r.ProcessoID, r.NumLinha }) { }

        public bool ExisteProcessoLinha(string sProcessoID, short iNumLinha)
        {
            return Existe(sProcessoID, iNumLinha);
        }

        /// <summary>Copies of the process's attachments, in line order.</summary>
        public StpBEAnexos Edita(string sProcessoID)
        {
            List<StpBEAnexo> lista = new List<StpBEAnexo>();
            foreach (StpBEAnexo anexo in Todos)
                if (string.Equals(anexo.ProcessoID, sProcessoID, StringComparison.OrdinalIgnoreCase))
                    lista.Add(anexo);
            lista.Sort((a, b) => a.NumLinha.CompareTo(b.NumLinha));

            StpBEAnexos anexos = new StpBEAnexos();
            foreach (StpBEAnexo anexo in lista)
                anexos.Insere(Copia(anexo));
            return anexos;
        }

        public void ActualizaLinha(StpBEAnexo anexo)
        {
            Actualiza(anexo);
        }

        public void Actualiza(StpBEAnexos anexos, string sAvisos)
        {
            foreach (StpBEAnexo anexo in anexos)
                Actualiza(anexo);
        }
    }

    public class StpBSIntervencoes : ErpBSMotor<StpBEIntervencao>
    {
        public StpBSIntervencoes(ErpBS erp) : base(erp, "StpBS.Intervencoes", r => new object[] { r.ProcessoID, r.NumIntervencao }) { }

        public bool ExisteNumero(string sProcessoID, int iNumIntervencao)
        {
            return Existe(sProcessoID, iNumIntervencao);
        }

        public StpBEIntervencao EditaNumero(string sProcessoID, int iNumIntervencao)
        {
            return Edita(sProcessoID, iNumIntervencao);
        }

        public void Actualiza(StpBEIntervencao intervencao, string sAvisos)
        {
            if (string.IsNullOrEmpty(intervencao.ID)) intervencao.ID = Guid.NewGuid().ToString();
            Actualiza(intervencao);
        }
    }

    public class StpBSObjectos : ErpBSMotor<StpBEObjecto>
    {
        public StpBSObjectos(ErpBS erp) : base(erp, "StpBS.Objectos", r => new object[] { r.Objecto }) { }
    }

    /// <summary>The module's single parameters record (empty until one is stored).</summary>
    public class StpBSParametros : ErpBSMotor<StpBEParametros>
    {
        public StpBSParametros(ErpBS erp) : base(erp, "StpBS.Parametros", r => new object[] { }) { }

        public StpBEParametros Edita()
        {
            return base.Edita() ?? new StpBEParametros();
        }
    }

    /// <summary>Processes by branch, type, series and number; also by code "TYPE/BRANCH/SERIES/NUMBER" or by ID.</summary>
    public class StpBSProcessos : ErpBSMotor<StpBEProcesso>
    {
        public StpBSProcessos(ErpBS erp) : base(erp, "StpBS.Processos", r => new object[] { r.Filial, r.TipoDoc, r.Serie, r.NumProcesso }) { }

        public StpBEProcesso EditaCodigo(string sCodigo)
        {
            string[] sPartes = (sCodigo ?? "").Split('/');
            if (sPartes.Length != 4) return null;
            return Edita(sPartes[1], sPartes[0], sPartes[2], sPartes[3]);
        }

        public StpBEProcesso EditaId(string sID)
        {
            foreach (StpBEProcesso processo in Todos)
                if (string.Equals(processo.ID, sID, StringComparison.OrdinalIgnoreCase))
                    return Copia(processo);
            return null;
        }

        /// <summary>A new process takes its number from its series (module "T").</summary>
        public new void Actualiza(StpBEProcesso processo)
        {
            if (string.IsNullOrEmpty(processo.ID)) processo.ID = Guid.NewGuid().ToString();
            if (!Existe(processo.Filial, processo.TipoDoc, processo.Serie, processo.NumProcesso))
                processo.NumProcesso = Erp.Base.Series.AtribuiNumero("T", processo.TipoDoc, processo.Serie, processo.NumProcesso);
            base.Actualiza(processo);
        }
    }

    public class StpBSRegras
    {
        protected readonly ErpBS Erp;

        public StpBSRegras(ErpBS erp) { Erp = erp; }

        /// <summary>The expected end date ("yyyyMMdd"): no time rules are kept, so it is the opening date.</summary>
        public string TempoPrevisto(string sCliente, string sOrigem, string sMarca, string sModelo, string sNumSerie, string sTipoProcesso, string sPrioridade, string sTipoEntidade, string sZona, DateTime dDataAbertura)
        {
            return dDataAbertura.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }
    }

    public class StpBSTecnicos : ErpBSMotor<StpBETecnico>
    {
        public StpBSTecnicos(ErpBS erp) : base(erp, "StpBS.Tecnicos", r => new object[] { r.Tecnico }) { }
    }

    public class StpBSTiposIntervencao : ErpBSMotor<StpBETipoIntervencao>
    {
        public StpBSTiposIntervencao(ErpBS erp) : base(erp, "StpBS.TiposIntervencao", r => new object[] { r.TipoIntervencao }) { }
    }
}
