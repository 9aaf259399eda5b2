// Stand-in for the ERP's API (a host program, not rebuilt): the CRM module's activities, activity types and prospects.
namespace CrmBE100
{
    using System;
    using StdBE100;

    public class CrmBEActividade : StdBERegisto
    {
        public string ID { get; set; }
        public string IDTipoActividade { get; set; }
        public string Resumo { get; set; }
        public string Descricao { get; set; }
        public string Prioridade { get; set; }
        public string Estado { get; set; }
        public string Utilizador { get; set; }
        public string CriadoPor { get; set; }
        public string TipoEntidadePrincipal { get; set; }
        public string EntidadePrincipal { get; set; }
        public DateTime DataInicio { get; set; }
        public DateTime DataFim { get; set; }
        public DateTime DataCriacao { get; set; }
    }

    public class CrmBEEntidadeExterna : StdBERegisto
    {
        public string Entidade { get; set; }
        public string Nome { get; set; }
        public string Morada { get; set; }
        public string Localidade { get; set; }
        public string CodPostal { get; set; }
        public string CodPostalLocal { get; set; }
        public string Telefone { get; set; }
        public string Telemovel { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public string Pais { get; set; }
        public string NumContrib { get; set; }
        public string EnderecoWeb { get; set; }
        public string Zona { get; set; }
        public string TipoMercado { get; set; }
        public string Vendedor { get; set; }
        public bool PotencialCliente { get; set; }
        public bool Activo { get; set; }
        public DateTime DataCriacao { get; set; }
        public DateTime DataUltAct { get; set; }
    }

    public class CrmBETipoActividade : StdBERegisto
    {
        public string TipoActividade { get; set; }
        public string ID { get; set; }
        public string Descricao { get; set; }
    }
}

namespace ICrmBS100
{
    using System;
    using ErpBS100;
    using StdBE100;
    using CrmBE100;

    public class CrmBS
    {
        public readonly CrmBSActividades Actividades;
        public readonly CrmBSEntidadesExternas EntidadesExternas;
        public readonly CrmBSTiposActividade TiposActividade;

        public CrmBS(ErpBS erp)
        {
            Actividades = new CrmBSActividades(erp);
            EntidadesExternas = new CrmBSEntidadesExternas(erp);
            TiposActividade = new CrmBSTiposActividade(erp);
        }
    }

    public class CrmBSActividades : ErpBSMotor<CrmBEActividade>
    {
        public CrmBSActividades(ErpBS erp) : base(erp, "CrmBS.Actividades", r => new object[] { r.ID }) { }

        public new void Actualiza(CrmBEActividade actividade)
        {
            if (string.IsNullOrEmpty(actividade.ID)) actividade.ID = Guid.NewGuid().ToString();
            base.Actualiza(actividade);
        }
    }

    public class CrmBSEntidadesExternas : ErpBSMotor<CrmBEEntidadeExterna>
    {
        public CrmBSEntidadesExternas(ErpBS erp) : base(erp, "CrmBS.EntidadesExternas", r => new object[] { r.Entidade }) { }
    }

    public class CrmBSTiposActividade : ErpBSMotor<CrmBETipoActividade>
    {
        public CrmBSTiposActividade(ErpBS erp) : base(erp, "CrmBS.TiposActividade", r => new object[] { r.TipoActividade }) { }

        public new void Actualiza(CrmBETipoActividade tipoActividade)
        {
            if (string.IsNullOrEmpty(tipoActividade.ID)) tipoActividade.ID = Guid.NewGuid().ToString();
            base.Actualiza(tipoActividade);
        }
    }
}
