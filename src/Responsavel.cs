/*
 * Holds a person responsible for a student, with NIF, contribution percentage, kinship, contacts,
 * address, country, currency and an entity reference. Clone makes an independent copy, and
 * ConvertParaCliente turns the person into a DadosCliente.
 */
namespace Faturacao
 {
     public class Responsavel
     {
         public int Id { get; set; }

         public int IdAluno{ get; set; }

         public string Nif{ get; set; }

         public string NomeResponsavel{ get; set; }

         public double ContribuicaoPerc{ get; set; }

         public bool FaturarEmNomeAluno{ get; set; }

         public string Parentesco { get; set; }

         public string Morada{ get; set; }

         public string Email{ get; set; }

         public string Telefone { get; set; }

         public string CodPostal { get; set; }

         public string Localidade { get; set; }

         public string DescParentesco { get; set; }

         public string Country { get; set; }

         public string Moeda { get; set; }
         
         public string EntRef { get; set; }

         /// <summary>
         /// Every string starts empty and ContribuicaoPerc starts at 0, while FaturarEmNomeAluno
         /// defaults to true.
         /// </summary>
         public Responsavel()
         {
             this.Id = 0;
             this.IdAluno = 0;
             this.NomeResponsavel = "";
             this.Nif = "";
             this.ContribuicaoPerc = 0;
             this.FaturarEmNomeAluno = true;
             this.Parentesco = "";
             this.Email = "";
             this.Telefone = "";
             this.CodPostal = "";
             this.Morada = "";
             this.Localidade = "";
             this.DescParentesco = "";
             this.Country = "";
             this.Moeda = "";
             this.EntRef = "";
         }

         /// <summary>
         /// The argument order is not the property order: Nome comes before Nif, and CodPostal
         /// comes before Localidade and Telefone. Country, Moeda and EntRef are not parameters and
         /// are set to empty.
         /// </summary>
         public Responsavel(int Id, int IdAluno, string Nome, string Nif, double ContribPerc, bool FaturarEmNomeAluno, string Parentesco,
            string Morada, string Email, string CodPostal, string Localidade, string Telefone, string DescParentesco)
         {
             this.Id = Id;
             this.IdAluno = IdAluno;
             this.NomeResponsavel = Nome;
             this.Nif = Nif;
             this.ContribuicaoPerc = ContribPerc;
             this.FaturarEmNomeAluno = FaturarEmNomeAluno;
             this.Parentesco = Parentesco;
             this.Morada = Morada;
             this.Email = Email;
             this.Localidade = Localidade;
             this.CodPostal = CodPostal;
             this.Telefone = Telefone;
             this.DescParentesco = DescParentesco;
             this.Country = "";
             this.Moeda = "";
             this.EntRef = "";
         }

         /// <summary>
         /// Copies Country, Moeda and EntRef over after construction.
         /// </summary>
         public Responsavel Clone()
         {
             // The arguments follow the constructor's order, not the declaration order, and
             // CodPostal, Localidade and Telefone are all strings, so swapping them here would
             // move values without any error. The copy is independent because every field is a
             // value type or an immutable string.
             Responsavel NovoResp = new Responsavel(this.Id, this.IdAluno, this.NomeResponsavel, this.Nif, this.ContribuicaoPerc, this.FaturarEmNomeAluno,
                this.Parentesco, this.Morada, this.Email, this.CodPostal, this.Localidade, this.Telefone, this.DescParentesco);
             NovoResp.Country = this.Country;
             NovoResp.Moeda = this.Moeda;
             NovoResp.EntRef = this.EntRef;
             return NovoResp;
         }

         /// <summary>
         /// Passes name and NIF, phone and email, currency, and country with address to the
         /// DadosCliente setters. Id, IdAluno, ContribuicaoPerc, FaturarEmNomeAluno, the kinship
         /// fields and EntRef are not carried over.
         /// </summary>
         public ExternalServices.Domain.DadosCliente ConvertParaCliente()
         {
             var cliente = new ExternalServices.Domain.DadosCliente();
             cliente.SetIdentificacao(NomeResponsavel, Nif);
             cliente.SetContacto(Telefone, Email);
             cliente.SetDadosComerciais(Moeda);
             cliente.SetInfoMorada(Country, Morada, Localidade, CodPostal);
             return cliente;
         }
    }
 }
