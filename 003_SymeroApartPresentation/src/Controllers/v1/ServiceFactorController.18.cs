using System.Data.Entity;
using System.Linq.Expressions;
using Autofac.Extensions.DependencyInjection;
using Common;
using Common.Exceptions;
using Data.Repositories;
using Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WebFramework.Api;
using Symero.Apart.Presentation.Models.PaymentConfirmation;
using Assos;
using System.Net.Mail;
using RestSharp;
using System.Threading.Tasks.Dataflow;
using Microsoft.AspNetCore.Identity;
using Symero.Apart.Domain.services;
using System.Net.Http;
using System.Text.Json;
using Symero.Apart.Domain.Translation;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Authorization;
using System.Net.Http.Headers;
using Microsoft.JSInterop;
using Jdenticon.AspNet;
using iTextSharp.text.pdf;
using System.Drawing.Imaging;
using dajban;
using static WebFramework.Api.GeneralController;
using Symero.Apart.Presentation.Models.common;
using Microsoft.Extensions.Caching.Memory;
using System.Runtime.Loader;
using Asp.Versioning;

namespace Symero.Apart.Presentation.Controllers.v1
{
    public partial class ServiceFactorController : BaseController
    {
    }
}
