using ApoloData.Logging;
using Base.Infraestructure.Data;
using Jalvotec.BD;
using Jalvotec.Common.Requests;
using Jalvotec.Common.Response;
using Jalvotec.Logic.DAL;
using Jalvotec.Logic.Services;
using Jalvotec.Models;
using ec.gob.sri.comprobantes.modelo.retencion;
using mitm.informatica.server.busObjects;
using mitm.informatica.server.commonObjects;
using mitm.informatica.server.exceptions;
using mitm.informatica.server.services;
using LANTALIO.Logic.DAL.Entities;
using LANTALIO.Logic.Services;
using Resources;
using Resources.Resource_Base_Create;
using Resources.Resource_Base_Modify;
using Resources.Resource_Comprobantes;
using sri;
using sri.api.SRIServices;
using sri.api.XMLValidator;
using sri.xades;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Principal;
using System.Web;
using Base.Infraestructure.Data.Contratos;
using System.Xml.Serialization;
using IBM.Data.Informix;
using IdentityTalleren.Data.Models;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Conexiones.Nube.Logic;
using Jalvotec.Logic.Conciliacion.Pagos;
using ec.gob.sri.facturacion.imprenta;
using ec.gob.sri.facturacion.imprenta.carga;
using ec.gob.sri.facturacion.imprenta.emision;
using ec.gob.sri.facturacion.imprenta.hilos;
using ec.gob.sri.facturacion.imprenta.hilosControlados.constantes;
using ec.gob.sri.facturacion.imprenta.hilosControlados.logs;
using ec.gob.sri.facturacion.imprenta.hilosControlados.notificaciones;
using ec.gob.sri.facturacion.imprenta.log;
using ec.gob.sri.facturacion.imprenta.modelo;
using ec.gob.sri.facturacion.imprenta.modelo.documentos;
using ec.gob.sri.facturacion.imprenta.modelo.notificaciones;
using ec.gob.sri.facturacion.imprenta.preferencias;
using ec.gob.sri.facturacion.imprenta.recibo;
using ec.gob.sri.facturacion.imprenta.utils;
using ec.gob.sri.facturacion.ws;
using ec.gob.sri.facturacion.ws.v1.documentoRecibido;
using ec.gob.sri.facturacion.ws.v1.notoficacion;
using Jalvotec.Logic.Conciliacion.VentasCredito;
using ApoloData.Logging.Contracts;
using Jalvotec.Logic.Ambientes;
using MoreLinq;
using BarcodeStandard;
using Dominio.Comun.EntityFramework;
using Excel = Microsoft.Office.Interop.Excel;
using Jalvotec.Logic.DAL.Entities.Contab;
using Xunit;

namespace Jalvotec.Logic
{    public partial class DocumentosElectronicosClient
    {
        NLog.Logger _logger;
        ApoloData.Context _context;
        public IPrincipal _currentUser;
        CatalogosClient catalogosClient;
        long IdUsuario;

        public DocumentosElectronicosClient()
        {
            _logger = NLog.LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            _currentUser = System.Web.HttpContext.Current.User;
            catalogosClient = new CatalogosClient();

            listaImpuestos = new ImpuestosServices();

        }

        #region IDS SRI
        Jalvotec.Logic.Services.ImpuestosId _impuestos;
        private readonly ImpuestosServices listaImpuestos;
        private DateTime FechaInicio15SRI = new DateTime(2024, 4, 1);


        public Jalvotec.Logic.Services.ImpuestosId getIdImpuestosList()
        {
            return listaImpuestos.getIdImpuestos();
        }
        #endregion

        public DocumentosElectronicosClient(long idUsuario)
        {
            _logger = NLog.LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            IdUsuario = idUsuario;
            catalogosClient = new CatalogosClient();
        }

    }
}
