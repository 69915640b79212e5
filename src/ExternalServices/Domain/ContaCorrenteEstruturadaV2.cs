/*
 * Flattens structured current-account statements into a single list of current-account lines. Each
 * structured account has one header and many detail lines. The static converter copies every
 * detail line into a new ContaCorrente and stamps it with the client NIF and name taken from that
 * account's header.
 */
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    public class ContaCorrenteEstruturadaV2
    {
        public LinhaPrincipalContaCorrente LinhaCabecalho
        { get; set; }

        public List<LinhaContaCorrente> LinhasDetalhe
        { get; set; }

        /// <summary>
        /// Both members start non-null, so a new instance can be filled or iterated without null
        /// checks.
        /// </summary>
        public ContaCorrenteEstruturadaV2()
        {
            LinhaCabecalho = new LinhaPrincipalContaCorrente();
            LinhasDetalhe = new List<LinhaContaCorrente>();
        }

        /// <summary>
        /// Produces one ContaCorrente per detail line, in input order; accounts with no detail
        /// lines add nothing. For example, two accounts with 3 and 2 lines give 5 entries. An empty
        /// input gives an empty list, while a null input makes the foreach throw.
        /// </summary>
        public static List<ContaCorrente> ToListaContaCorrente(List<ContaCorrenteEstruturada> LstContaCorrente)
        {
            List<ContaCorrente> LstContCorr = new List<ContaCorrente>();

            foreach (ContaCorrenteEstruturada conta in LstContaCorrente)
            {
                foreach (ContaCorrente linDet in conta.LinhasDetalhe)
                {
                    ContaCorrente cc = new ContaCorrente();
                    cc.Documento = linDet.Documento;
                    cc.DataDoc = linDet.DataDoc;
                    cc.Credito = linDet.Credito;
                    cc.Debito = linDet.Debito;
                    cc.IdDoc = linDet.IdDoc;
                    // The line's NIF and name come from the enclosing header, not from the detail
                    // line.
                    cc.NifCliente = conta.LinhaCabecalho.NifCliente;
                    cc.Numero = linDet.Numero;
                    cc.Saldo = linDet.Saldo;
                    cc.Serie = linDet.Serie;
                    cc.TipoDoc = linDet.TipoDoc;
                    cc.NomeCliente = conta.LinhaCabecalho.NomeCliente;
                    LstContCorr.Add(cc);

                }

            }

            return LstContCorr;

        }



    }
}
