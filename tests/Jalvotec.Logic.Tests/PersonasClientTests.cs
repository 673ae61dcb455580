/*
 * Tests PersonasClient's create, edit, read and delete of customers through both the view-model
 * path and the API model path. It also covers validation, duplicates, missing ids and records of
 * another company. Cliente and ClienteApi build valid input with different identifications, and
 * CrearCliente stores one customer and returns its key for the edit and delete tests. Results are
 * read back with GetPersonas for the base class's user, whose Single calls expect exactly one
 * stored customer.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Jalvotec.Models;
using System;
using System.Linq;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    public class PersonasClientTests : BaseDatosPrueba
    {
        /// <summary>
        /// A natural-person customer with a 10-character identification under type 2; the address
        /// holds a line break and an asterisk that the create test expects cleaned up.
        /// </summary>
        private static ItemPersonaViewModel Cliente(string ruc = "1712345678") => new ItemPersonaViewModel
        {
            IdTipoTipoPersona = 1, IdTipoIdentificacion = 2, Ruc = ruc, RazonSocial = "JUAN PEREZ", NombreComercial = "JP",
            Direccion = "Av. Amazonas\r\n*123", Telefono = "022222222", Correo = "juan@correo.ec", EsCliente = true
        };

        /// <summary>
        /// A legal-entity customer with a 13-character identification under type 1; a null
        /// idPersona asks for a new record, while a key targets an existing one.
        /// </summary>
        private static RegistrarPersonaModel ClienteApi(long? idPersona = null) => new RegistrarPersonaModel
        {
            IdUsuario = IdUsuario, IdPersona = idPersona, IdTipoTipoPersona = 2, IdTipoIdentificacion = 1, Ruc = "0990000000001",
            RazonSocial = "COMERCIAL S.A.", NombreComercial = "COMERCIAL", Direccion = "Guayaquil", Correo = "ventas@comercial.ec"
        };

        private long CrearCliente()
        {
            new PersonasClient().CrearPersona(Cliente());
            // Reads the new key back through the listing; Single fails if the user has more than
            // one customer at this point.
            return new PersonasClient().GetPersonas(IdUsuario).Single().IdPersona.Value;
        }

        [Fact]
        public void CrearPersona_LaRegistraYGetPersonasLaLista()
        {
            var respuesta = new PersonasClient().CrearPersona(Cliente());

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var persona = new PersonasClient().GetPersonas(IdUsuario).Single();
            Assert.Equal("1712345678", persona.Ruc);
            // "Av. Amazonas\r\n*123" is expected back as "Av. Amazonas 123": the line break
            // becomes one space and the asterisk is removed.
            Assert.Equal("Av. Amazonas 123", persona.Direccion);
            // Type 2 is expected to be named "Cedula", and type 1 "Ruc" in the tests below.
            Assert.Equal("Cedula", persona.NombreTipoIdentificacion);
        }

        [Fact]
        public void CrearPersonaApi_LaRegistraYGetDatosPersonaApiLaDevuelve()
        {
            var respuesta = new PersonasClient().CrearPersonaApi(ClienteApi());

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var id = new PersonasClient().GetPersonas(IdUsuario).Single().IdPersona;
            var datos = new PersonasClient().GetDatosPersonaApi(new RegistrarPersonaModel { IdUsuario = IdUsuario, IdPersona = id });
            Assert.True(datos.Exitoso);
            Assert.Equal("0990000000001", datos.Ruc);
            Assert.Equal("Ruc", datos.NombreTipoIdentificacion);
            // The API record is expected under the base class's company even though the model
            // carries only a user id.
            Assert.Equal(Empresa.IdEmpresa, datos.IdEmpresa);
        }

        [Fact]
        public void EditarPersona_CambiaLosDatos()
        {
            var cliente = Cliente("1790011223001");
            cliente.IdPersona = CrearCliente();
            // Switching to type 1 matches the 13-character identification passed to Cliente above,
            // as the validation rows require.
            cliente.IdTipoIdentificacion = 1;
            cliente.RazonSocial = "JUAN PEREZ CIA. LTDA.";

            var respuesta = new PersonasClient().EditarPersona(cliente);

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var persona = new PersonasClient().GetPersonas(IdUsuario).Single();
            Assert.Equal(("1790011223001", "JUAN PEREZ CIA. LTDA.", "Ruc"), (persona.Ruc, persona.RazonSocial, persona.NombreTipoIdentificacion));
        }

        [Fact]
        public void EditarPersonaApi_CambiaLosDatos()
        {
            var respuesta = new PersonasClient().EditarPersonaApi(ClienteApi(CrearCliente()));

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var persona = new PersonasClient().GetPersonas(IdUsuario).Single();
            // Type 2 from ClienteApi replaces the natural-person type 1 set by CrearCliente.
            Assert.Equal(("0990000000001", "COMERCIAL S.A.", 2L), (persona.Ruc, persona.RazonSocial, persona.IdTipoTipoPersona));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EliminarPersona_LaQuitaDeLaLista(bool api)
        {
            var id = CrearCliente();

            // The view-model delete takes only the key, while the API delete also takes the user
            // id.
            var exitoso = api ? new PersonasClient().EliminarPersonaApi(id, IdUsuario).Exitoso : new PersonasClient().EliminarPersona(id).Exitoso;

            Assert.True(exitoso);
            Assert.Empty(new PersonasClient().GetPersonas(IdUsuario));
        }

        [Fact]
        public void ConsultaUsuario_DevuelveElUsuarioConectado()
        {
            Assert.Equal(IdUsuario, new PersonasClient().ConsultaUsuario().IdUsuario);
        }

        [Fact]
        public void CrearPersona_RucRepetido_NoLaRegistra()
        {
            new PersonasClient().CrearPersona(Cliente());
            // Repeating the same identification fails with the asserted message. The API create
            // uses a different identification, so its first call succeeds and only its repeat
            // fails, with a message quoting the RUC.
            var respuesta = new PersonasClient().CrearPersona(Cliente());
            var respuestaApi = new PersonasClient().CrearPersonaApi(ClienteApi());
            var repetidaApi = new PersonasClient().CrearPersonaApi(ClienteApi());

            Assert.False(respuesta.Exitoso);
            Assert.Equal("La persona ya se encuentra registrado", respuesta.Mensaje);
            Assert.True(respuestaApi.Exitoso, respuestaApi.Mensaje);
            Assert.False(repetidaApi.Exitoso);
            Assert.Equal("Registro no exitoso, RUC: 0990000000001 ya se encuentra registrado en el sistema.", repetidaApi.Mensaje);
        }

        [Theory]
        [InlineData(0L, 2L, "1712345678", "Quito", "Debe seleccionar Tipo de Persona Natural/Juridica")]
        [InlineData(1L, null, "1712345678", "Quito", "Error. Debe seleccionar Tipo de idientificación")]
        [InlineData(1L, 2L, "1712345678001", "Quito", "Error. La identificación debe ser de 10 carácteres.")]
        [InlineData(1L, 1L, "1712345678", "Quito", "Error. La identificación debe ser de 13 carácteres.")]
        [InlineData(1L, 2L, "1712345678", "", "Error. Debe ingresar la dirección.")]
        public void CrearYEditarPersona_DatosIncompletos_NoLosGuarda(long tipoPersona, long? tipoIdentificacion, string ruc, string direccion, string mensaje)
        {
            var cliente = Cliente(ruc);
            // A stored customer with identification "1712345678" is the baseline; each row then
            // breaks one rule.
            cliente.IdPersona = CrearCliente();
            (cliente.IdTipoTipoPersona, cliente.IdTipoIdentificacion, cliente.Direccion) = (tipoPersona, tipoIdentificacion, direccion);

            // Row 0 goes through CrearPersona and the others through EditarPersona. For example,
            // type 2 with a 13-character identification is rejected for needing 10, and type 1
            // with 10 for needing 13.
            var respuesta = tipoPersona == 0 ? new PersonasClient().CrearPersona(cliente) : new PersonasClient().EditarPersona(cliente);

            Assert.False(respuesta.Exitoso);
            Assert.Equal(mensaje, respuesta.Mensaje);
            // The stored identification is unchanged and Single confirms no second customer was
            // added, so a rejected call writes nothing.
            Assert.Equal("1712345678", new PersonasClient().GetPersonas(IdUsuario).Single().Ruc);
        }

        [Fact]
        public void PersonaInexistente_NoSeEncuentra()
        {
            var buscada = new RegistrarPersonaModel { IdUsuario = IdUsuario, IdPersona = 99 };

            // Each operation reports its own not-found text, or a failed result, for a key with no
            // record.
            Assert.Equal("No existe registro en el sistema.", new PersonasClient().GetDatosPersonaApi(buscada).Mensaje);
            Assert.Equal("Error al editar persona, no se encontro registro.", new PersonasClient().EditarPersonaApi(buscada).Mensaje);
            Assert.False(new PersonasClient().EliminarPersona(99).Exitoso);
            Assert.False(new PersonasClient().EliminarPersonaApi(99, IdUsuario).Exitoso);
        }

        [Fact]
        public void PersonaDeOtraEmpresa_NoSeLeeEditaNiElimina()
        {
            var otra = new Empresa { Activo = true, IdUsuario = 2, Ruc = "0990000000001", RazonSocial = "OTRA S.A.", FechaCreacion = DateTime.Now };
            // The second company and its customer are saved through the DatosEmpresa helper, not
            // through the client under test.
            DatosEmpresa.Guardar(c => c.Empresas.Add(otra));
            var ajena = new Persona { Activo = true, IdEmpresa = otra.IdEmpresa, IdUsuario = 2, IdTipoTipoPersona = 1, Ruc = "1799999999", RazonSocial = "AJENA", FechaCreacion = DateTime.Now };
            DatosEmpresa.Guardar(c => c.Personas.Add(ajena));
            var cliente = Cliente();
            cliente.IdPersona = ajena.IdPersona;

            // The view-model input carries the foreign customer's key, so each call reaches that
            // record only through the id.
            Assert.False(new PersonasClient().EditarPersona(cliente).Exitoso);
            Assert.False(new PersonasClient().EditarPersonaApi(ClienteApi(ajena.IdPersona)).Exitoso);
            Assert.False(new PersonasClient().GetDatosPersonaApi(ClienteApi(ajena.IdPersona)).Exitoso);
            Assert.False(new PersonasClient().EliminarPersona(ajena.IdPersona).Exitoso);
            Assert.False(new PersonasClient().EliminarPersonaApi(ajena.IdPersona, IdUsuario).Exitoso);
            var guardada = DatosEmpresa.Leer(c => c.Personas.Find(ajena.IdPersona));
            // Reading the row back directly shows none of the five calls changed its name or
            // company or deactivated it.
            Assert.Equal(("AJENA", otra.IdEmpresa, true), (guardada.RazonSocial, guardada.IdEmpresa, guardada.Activo));
        }

        [Fact]
        public void LlamadasQueNoGuardan_NoDejanAbiertaLaTransaccion()
        {
            // One client instance is reused across the calls below, so any state they leave on it
            // would reach the delete.
            var cliente = new PersonasClient();
            var buscada = new RegistrarPersonaModel { IdUsuario = IdUsuario, IdPersona = 99 };

            // The first create of each pair succeeds and the second fails as a duplicate, so two
            // customers exist; the edit with an empty model and the id 99 calls are not expected
            // to save.
            cliente.CrearPersona(Cliente());
            cliente.CrearPersona(Cliente());
            cliente.CrearPersonaApi(ClienteApi());
            cliente.CrearPersonaApi(ClienteApi());
            cliente.EditarPersona(new ItemPersonaViewModel());
            cliente.EditarPersonaApi(buscada);
            cliente.GetDatosPersonaApi(buscada);

            // The delete on the same instance must succeed, and a new client then sees one
            // customer left, so the removal was stored.
            Assert.True(cliente.EliminarPersona(cliente.GetPersonas(IdUsuario)[0].IdPersona.Value).Exitoso);
            Assert.Single(new PersonasClient().GetPersonas(IdUsuario));
        }
    }
}
