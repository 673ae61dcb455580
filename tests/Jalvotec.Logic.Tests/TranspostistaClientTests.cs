/*
 * Checks TranspostistaClient for carriers, and through its Api methods for persons created with
 * PersonasClient. Each helper creates one record and recovers its id from the single listed row,
 * so each can be used once per test. Tests cover creation and listing order, editing, deleting,
 * duplicate identification, the messages for an absent id 99, and records owned by another
 * company. The last test checks that failed or non-saving calls leave the same client instance
 * able to delete afterwards.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Jalvotec.Models;
using System;
using System.Linq;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    public class TranspostistaClientTests : BaseDatosPrueba
    {
        /// <summary>
        /// The identification is fixed, so building this twice gives a duplicate that the client
        /// rejects. Tests that need two carriers change it.
        /// </summary>
        private static ItemTransportistaViewModel Transportista() => new ItemTransportistaViewModel
        {
            IdTipoIdentificacion = 2, Identificacion = "1711111111", RazonSocial = "PEDRO CHOFER", Matricula = "PBA-1234", Correo = "pedro@correo.ec", Telefono = "0999999999"
        };

        private long CrearTransportista()
        {
            new TranspostistaClient().CrearTransportista(Transportista());
            // Single() throws if another carrier already exists for the user.
            return new TranspostistaClient().GetPersonas(IdUsuario).Single().IdTransportista;
        }

        private long CrearPersona()
        {
            // Persons are created through PersonasClient, while the tests edit, read and delete
            // them through TranspostistaClient's Api methods.
            new PersonasClient().CrearPersona(new ItemPersonaViewModel { IdTipoTipoPersona = 1, IdTipoIdentificacion = 2, Ruc = "1712345678", RazonSocial = "JUAN PEREZ", Direccion = "Quito" });
            return new PersonasClient().GetPersonas(IdUsuario).Single().IdPersona.Value;
        }

        [Fact]
        public void CrearTransportista_LosRegistraYGetPersonasLosLista()
        {
            // Only the identification differs from the first carrier, which is enough for the
            // duplicate check to accept it.
            var segundo = Transportista();
            segundo.Identificacion = "1722222222";

            var respuesta = new TranspostistaClient().CrearTransportista(Transportista());
            new TranspostistaClient().CrearTransportista(segundo);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var transportistas = new TranspostistaClient().GetPersonas(IdUsuario);
            // GetPersonas here returns carriers, listed in the order they were created.
            Assert.Equal(new[] { "1711111111", "1722222222" }, transportistas.Select(c => c.Identificacion));
            Assert.Equal(("PEDRO CHOFER", "PBA-1234"), (transportistas[0].RazonSocial, transportistas[0].Matricula));
        }

        [Fact]
        public void EditarTransportista_CambiaLosDatos()
        {
            var modelo = Transportista();
            modelo.IdTransportista = CrearTransportista();
            modelo.Matricula = "PBC-9876";

            var respuesta = new TranspostistaClient().EditarTransportista(modelo);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            Assert.Equal("PBC-9876", new TranspostistaClient().GetPersonas(IdUsuario).Single().Matricula);
        }

        [Fact]
        public void EliminarTransportista_LoQuitaDeLaLista()
        {
            var respuesta = new TranspostistaClient().EliminarTransportista(CrearTransportista());

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            Assert.Empty(new TranspostistaClient().GetPersonas(IdUsuario));
        }

        [Fact]
        public void EditarPersonaApi_CambiaLaPersonaYGetDatosPersonaApiLaDevuelve()
        {
            var id = CrearPersona();

            // Changes the person type from 1 to 2, and also the RUC, name and address, so every
            // field read back below has really changed.
            var respuesta = new TranspostistaClient().EditarPersonaApi(new RegistrarPersonaModel { IdUsuario = IdUsuario, IdPersona = id, IdTipoTipoPersona = 2, Ruc = "1712345678001", RazonSocial = "JUAN PEREZ CIA. LTDA.", Direccion = "Cuenca" });

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var datos = new TranspostistaClient().GetDatosPersonaApi(new RegistrarPersonaModel { IdUsuario = IdUsuario, IdPersona = id });
            Assert.True(datos.Exitoso);
            Assert.Equal(("1712345678001", "JUAN PEREZ CIA. LTDA.", "Cuenca", 2L), (datos.Ruc, datos.RazonSocial, datos.Direccion, datos.IdTipoTipoPersona));
        }

        [Fact]
        public void EliminarPersonaApi_LaQuitaDeLaLista()
        {
            var respuesta = new TranspostistaClient().EliminarPersonaApi(CrearPersona(), IdUsuario);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            Assert.Empty(new PersonasClient().GetPersonas(IdUsuario));
        }

        [Fact]
        public void ConsultaTransportista_DevuelveElUsuarioConectado()
        {
            Assert.Equal(IdUsuario, new TranspostistaClient().ConsultaTransportista().IdUsuario);
        }

        [Fact]
        public void CrearTransportista_IdentificacionRepetida_NoLoRegistra()
        {
            new TranspostistaClient().CrearTransportista(Transportista());
            var respuesta = new TranspostistaClient().CrearTransportista(Transportista());

            Assert.False(respuesta.Exitoso);
            Assert.Equal("El Transportista ya se encuentra registrado", respuesta.Mensaje);
            // Only the first registration was saved, which confirms the rejected duplicate left no
            // row behind.
            Assert.Single(new TranspostistaClient().GetPersonas(IdUsuario));
        }

        [Fact]
        public void RegistroInexistente_NoSeEncuentra()
        {
            var buscada = new RegistrarPersonaModel { IdUsuario = IdUsuario, IdPersona = 99 };

            // These exact texts are what the client returns for an id that does not exist.
            Assert.Equal("No existe registro en el sistema.", new TranspostistaClient().GetDatosPersonaApi(buscada).Mensaje);
            Assert.Equal("Error al editar persona, no se encontro registro.", new TranspostistaClient().EditarPersonaApi(buscada).Mensaje);
            Assert.False(new TranspostistaClient().EliminarPersonaApi(99, IdUsuario).Exitoso);
            // A model holding only the id is enough to show the lookup fails before any field is
            // used.
            Assert.False(new TranspostistaClient().EditarTransportista(new ItemTransportistaViewModel { IdTransportista = 99 }).Exitoso);
            Assert.False(new TranspostistaClient().EliminarTransportista(99).Exitoso);
        }

        [Fact]
        public void RegistrosDeOtraEmpresa_NoSeLeenEditanNiEliminan()
        {
            var otra = new Empresa { Activo = true, IdUsuario = 2, Ruc = "0990000000001", RazonSocial = "OTRA S.A.", FechaCreacion = DateTime.Now };
            DatosEmpresa.Guardar(c => c.Empresas.Add(otra));
            // Both foreign records belong to the other company. Their ids, read below, are filled
            // in by the save.
            var ajeno = new Transportista { Activo = true, IdEmpresa = otra.IdEmpresa, Identificacion = "1799999999", RazonSocial = "AJENO", FechaCreacion = DateTime.Now };
            var ajena = new Persona { Activo = true, IdEmpresa = otra.IdEmpresa, IdUsuario = 2, IdTipoTipoPersona = 1, Ruc = "1799999999", RazonSocial = "AJENA", FechaCreacion = DateTime.Now };
            DatosEmpresa.Guardar(c => { c.Transportistas.Add(ajeno); c.Personas.Add(ajena); });
            var modelo = Transportista();
            modelo.IdTransportista = ajeno.IdTransportista;
            // The changed name would show up in the final check if the edit were wrongly applied.
            var persona = new RegistrarPersonaModel { IdUsuario = IdUsuario, IdPersona = ajena.IdPersona, RazonSocial = "CAMBIADA" };

            Assert.False(new TranspostistaClient().EditarTransportista(modelo).Exitoso);
            Assert.False(new TranspostistaClient().EliminarTransportista(ajeno.IdTransportista).Exitoso);
            Assert.False(new TranspostistaClient().EditarPersonaApi(persona).Exitoso);
            Assert.False(new TranspostistaClient().GetDatosPersonaApi(persona).Exitoso);
            Assert.False(new TranspostistaClient().EliminarPersonaApi(ajena.IdPersona, IdUsuario).Exitoso);
            var transportista = DatosEmpresa.Leer(c => c.Transportistas.Find(ajeno.IdTransportista));
            var guardada = DatosEmpresa.Leer(c => c.Personas.Find(ajena.IdPersona));
            // Both records keep their names and stay active, so no edit or delete reached them.
            Assert.Equal(("AJENO", true, "AJENA", true), (transportista.RazonSocial, transportista.Activo, guardada.RazonSocial, guardada.Activo));
        }

        [Fact]
        public void LlamadasQueNoGuardan_NoDejanAbiertaLaTransaccion()
        {
            // One client instance serves every call. The second create is rejected as a duplicate,
            // and the edit and read find no id 99, so none of them saves. The final delete on the
            // same instance must still succeed.
            var cliente = new TranspostistaClient();
            var buscada = new RegistrarPersonaModel { IdUsuario = IdUsuario, IdPersona = 99 };

            cliente.CrearTransportista(Transportista());
            cliente.CrearTransportista(Transportista());
            cliente.EditarPersonaApi(buscada);
            cliente.GetDatosPersonaApi(buscada);

            Assert.True(cliente.EliminarTransportista(cliente.GetPersonas(IdUsuario).Single().IdTransportista).Exitoso);
        }
    }
}
