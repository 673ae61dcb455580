using Jalvotec.Models;
using System.Linq;
using Xunit;

namespace Jalvotec.Logic.Tests
{
    public class PersonasClientTests : BaseDatosPrueba
    {
        private static ItemPersonaViewModel Cliente(string ruc = "1712345678") => new ItemPersonaViewModel
        {
            IdTipoTipoPersona = 1, IdTipoIdentificacion = 2, Ruc = ruc, RazonSocial = "JUAN PEREZ", NombreComercial = "JP",
            Direccion = "Av. Amazonas\r\n*123", Telefono = "022222222", Correo = "juan@correo.ec", EsCliente = true
        };

        [Fact]
        public void CrearPersona_LaRegistraYGetPersonasLaLista()
        {
            var respuesta = new PersonasClient().CrearPersona(Cliente());

            Assert.True(respuesta.Exitoso, respuesta.Mensaje);
            var persona = new PersonasClient().GetPersonas(IdUsuario).Single();
            Assert.Equal("1712345678", persona.Ruc);
            Assert.Equal("Av. Amazonas 123", persona.Direccion);
            Assert.Equal("Cedula", persona.NombreTipoIdentificacion);
        }
    
        [Fact]
        public void CrearPersona_RucRepetido_NoLaRegistra()
        {
            new PersonasClient().CrearPersona(Cliente());
            var respuesta = new PersonasClient().CrearPersona(Cliente());

            Assert.False(respuesta.Exitoso);
            Assert.Equal("La persona ya se encuentra registrado", respuesta.Mensaje);
        }
    }
}
