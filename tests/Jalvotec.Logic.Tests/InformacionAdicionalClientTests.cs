/*
 * Exercises InformacionAdicionalClient against one additional-information field set that the
 * constructor saves for the base class's company. The tests cover listing, loading, saving,
 * deleting, the connected user's ids and unknown ids. Every test reads back through the client, so
 * the constructor's row is the shared state each assertion depends on. The Single and Empty checks
 * fail if the company holds any other field set.
 */
using AgricolaData.Entities;
using Jalvotec.Logic.InformacionAdicional;
using System.Linq;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    public class InformacionAdicionalClientTests : BaseDatosPrueba
    {
        /// <summary>
        /// Key of the seeded field set, read after SaveChanges so the database-assigned id is
        /// filled in; tests pass it to load, save and delete.
        /// </summary>
        private readonly long IdCampos;

        public InformacionAdicionalClientTests()
        {
            using (var context = new ApoloData.Context())
            {
                // Document type 2 with the first two names filled; the list test expects this type
                // to be shown as "Factura".
                var campos = context.CamposInformacionAdicionals.Add(new CamposInformacionAdicional { Activo = true, IdEmpresa = Empresa.IdEmpresa, IdTipoDocumento = 2, NombreInformacionAdicional_1 = "Vendedor", NombreInformacionAdicional_2 = "Orden de compra" });
                context.SaveChanges();
                IdCampos = campos.IdCamposInformacionAdicional;
            }
        }

        [Fact]
        public void ListarCamposInformacionAdicional_ListaLosCamposDeLaEmpresa()
        {
            var campos = new InformacionAdicionalClient().ListarCamposInformacionAdicional().lista.Single();

            Assert.Equal("Factura", campos.NombreTipoDocumento);
            Assert.Equal("Vendedor", campos.NombreInformacionAdicional_1);
        }

        [Fact]
        public void EditarCamposInformacionAdicional_CargaLosCampos()
        {
            var campos = new InformacionAdicionalClient().EditarCamposInformacionAdicional(IdCampos);

            Assert.Equal(IdCampos, campos.IdCamposInformacionAdicional);
            Assert.Equal("Orden de compra", campos.NombreInformacionAdicional_2);
        }

        [Fact]
        public void GuardarEditarCamposInformacionAdicional_GuardaLosNombresNoVacios()
        {
            // Loads the stored model first so the save call receives every field, including the
            // id, before three names are changed.
            var modelo = new InformacionAdicionalClient().EditarCamposInformacionAdicional(IdCampos);
            modelo.IdTipoDocumento = 4;
            modelo.NombreInformacionAdicional_1 = "  Asesor ";
            // A blank name: the final assertion expects the stored "Orden de compra" to survive,
            // and the padded "  Asesor " to be saved trimmed as "Asesor".
            modelo.NombreInformacionAdicional_2 = " ";
            modelo.NombreInformacionAdicional_3 = "Placa";

            new InformacionAdicionalClient().GuardarEditarCamposInformacionAdicional(modelo);

            var campos = new InformacionAdicionalClient().EditarCamposInformacionAdicional(IdCampos);
            // Type 4 set above is expected to be read back under the name "Nota de crédito".
            Assert.Equal("Nota de crédito", campos.NombreTipoDocumento);
            Assert.Equal(new[] { "Asesor", "Orden de compra", "Placa" }, new[] { campos.NombreInformacionAdicional_1, campos.NombreInformacionAdicional_2, campos.NombreInformacionAdicional_3 });
        }

        [Fact]
        public void EliminarInfoAdicional_LaQuitaDeLaLista()
        {
            var respuesta = new InformacionAdicionalClient().EliminarInfoAdicional(IdCampos);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            // After a successful delete, the company's listing holds no field set at all.
            Assert.Empty(new InformacionAdicionalClient().ListarCamposInformacionAdicional().lista);
        }

        [Fact]
        public void GetIdEmpresaYGetIdUsuario_DelUsuarioConectado()
        {
            var cliente = new InformacionAdicionalClient();

            Assert.Equal(Empresa.IdEmpresa, cliente.GetIdEmpresa());
            Assert.Equal(IdUsuario, cliente.GetIdUsuario());
        }

        [Fact]
        public void CamposNoEncontrados_NoCargaNiElimina()
        {
            // An unknown id loads an empty model whose key stays 0 instead of throwing, and
            // deleting it reports failure.
            Assert.Equal(0, new InformacionAdicionalClient().EditarCamposInformacionAdicional(999).IdCamposInformacionAdicional);
            Assert.False(new InformacionAdicionalClient().EliminarInfoAdicional(999).Exitoso);
        }
    }
}
