/*
 * Sets up a client for electronic documents: each constructor builds its own logger, data context,
 * catalog client and tax service, and captures the current web request's user. One constructor
 * also records a user id. Tax ids are read through the tax service that the constructor created.
 */
using Base.Infraestructure.Data;
using Jalvotec.Logic.Services;
using Jalvotec.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Principal;
using System.Web;
using System.Xml.Serialization;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using MoreLinq;
using Xunit;

namespace Jalvotec.Logic
{    public partial class DocumentosElectronicosClient
    {
        NLog.Logger _logger;
        ApoloData.Context _context;
        public IPrincipal _currentUser;
        CatalogosClient catalogosClient;
        long IdUsuario;

        /// <summary>
        /// IdUsuario keeps its default of 0 when this constructor is used.
        /// </summary>
        public DocumentosElectronicosClient()
        {
            _logger = NLog.LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            // HttpContext.Current is null outside an ASP.NET request, so building this client
            // there throws when .User is read.
            _currentUser = System.Web.HttpContext.Current.User;
            catalogosClient = new CatalogosClient();

            listaImpuestos = new ImpuestosServices();

        }

        #region IDS SRI
        Jalvotec.Logic.Services.ImpuestosId _impuestos;
        /// <summary>
        /// Readonly and set by both constructors, so getIdImpuestosList always has an instance to
        /// call.
        /// </summary>
        private readonly ImpuestosServices listaImpuestos;
        private DateTime FechaInicio15SRI = new DateTime(2024, 4, 1);


        public Jalvotec.Logic.Services.ImpuestosId getIdImpuestosList()
        {
            return listaImpuestos.getIdImpuestos();
        }
        #endregion

        /// <summary>
        /// Does the same setup as the parameterless constructor and also stores the given user id.
        /// </summary>
        public DocumentosElectronicosClient(long idUsuario)
        {
            _logger = NLog.LogManager.GetLogger("AppDomainLog");
            _context = new ApoloData.Context();
            IdUsuario = idUsuario;
            _currentUser = System.Web.HttpContext.Current.User;
            catalogosClient = new CatalogosClient();
            listaImpuestos = new ImpuestosServices();
        }

    }
}
