using System;
using System.Collections.Generic;

namespace Faturacao
{
    /// <summary>
    /// Remessa bancária (lote de cobranças por débito direto): cabeçalho, linhas e a resposta do
    /// banco ao ficheiro.
    /// </summary>
    public class RemessaBancaria
    {
        public int Id { get; set; }

        public int Ano { get; set; }

        public DateTime DataCriacao { get; set; }

        /// <summary>
        /// Id do FicheiroSEPA gerado para a remessa; 0 = ainda sem ficheiro.
        /// </summary>
        public int IdFicheiro { get; set; }

        public DateTime DataCobranca { get; set; }

        public double ValorTotal { get; set; }

        public List<LinhasRemessasBanc> LinhasRem { get; set; }

        /// <summary>
        /// Código da resposta do banco ao cabeçalho do ficheiro; "M002" = ficheiro todo rejeitado.
        /// </summary>
        public string RespCodigoMsgCabecalho { get; set; }

        public bool TotalmenteRejeitada { get; set; }

        public bool ReExportar { get; set; }

        public bool FoiReExportado { get; set; }

        public RemessaBancaria()
        {
            Ano = DateTime.Now.Year;
            DataCriacao = DateTime.Today;
            IdFicheiro = 0;
            DataCobranca = DateTime.Today;
            ValorTotal = 0;
            LinhasRem = new List<LinhasRemessasBanc>();
            RespCodigoMsgCabecalho = "";
        }

        public RemessaBancaria(int Ano, DateTime DataCriacao, double ValorTotal, DateTime DataCobranca)
        {
            this.Ano = Ano;
            this.DataCriacao = DataCriacao;
            this.ValorTotal = ValorTotal;
            this.DataCobranca = DataCobranca;
            IdFicheiro = 0;
            LinhasRem = new List<LinhasRemessasBanc>();
            RespCodigoMsgCabecalho = "";
        }
    }
}
