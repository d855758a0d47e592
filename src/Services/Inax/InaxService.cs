/*
 * Talks to a single remote endpoint whose URL and credentials come from the SiteSettings
 * configuration section and are read once in the constructor. Every public method builds an
 * anonymous body holding an operation name in its method field, the username and password, and the
 * operation's own fields. It then posts that body as JSON through SendRequestAsync, which logs and
 * rethrows failed requests. Most methods read the reply as a string and deserialize it with
 * Newtonsoft into one of the response types. BuySimSharjePin and InaxCommunication only await the
 * post and ignore the reply.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;


namespace Symero.Apart.Services.Inax;


public class InaxService : IInaxService, ISingletonDependency
{
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<InaxService> _logger;
    private readonly string _url;
    private readonly string _username;
    private readonly string _password;
    private readonly string _callback;

    public InaxService(HttpClient httpClient, IConfiguration configuration, ILogger<InaxService> logger)
    {
        _configuration = configuration;
        // Get<SiteSettings> returns null when the section is absent, so a missing section or
        // InaxSettings block fails here with a null reference. Values read here are not refreshed
        // if configuration changes later.
        var siteSettings = _configuration.GetSection("SiteSettings").Get<SiteSettings>();
        _httpClient = httpClient;
        _logger = logger;
        _url = siteSettings.InaxSettings.Url;
        _username = siteSettings.InaxSettings.Username;
        _password = siteSettings.InaxSettings.Password;
        _callback = siteSettings.InaxSettings.Callback;
    }

    /// <summary>
    /// Shared by every operation: it posts the body to the one configured URL and returns the raw
    /// response for the caller to read.
    /// </summary>
    private async Task<HttpResponseMessage> SendRequestAsync(object body)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync(_url, body);
            // A non-2xx status becomes an HttpRequestException, so the catch below logs it. A
            // timeout arrives as TaskCanceledException, which is not caught here and is not
            // logged.
            response.EnsureSuccessStatusCode();
            return response;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError("Request failed: " + ex.Message);
            // The bare throw keeps the original stack trace and still fails the caller's await
            // after logging.
            throw;
        }
    }

    public async Task BuySimSharjePin(BuySimSharjePinInput input)
    {
        // The method value selects the remote operation. The credentials travel in every body
        // rather than in headers.
        var body = new
        {
            method = "pin",
            username = _username,
            password = _password,
            OperatorName = input.OperatorName,
            Amount = input.Amount,
            Mobile = input.Mobile,
            OrderId = input.OrderId,
            Count = input.Count
        };
        // Only the status code is checked and the body is never read, so callers learn of success
        // only by the absence of an exception.
        await SendRequestAsync(body);
    }


    public async Task<BuyDirectChargeResponse> BuyDirectCharge(BuyDirectChargeInput input)
    {
        var body = new
        {
            method = "topup",
            username = _username,
            password = _password,
            OperatorName = input.OperatorName,
            Amount = input.Amount,
            Mobile = input.Mobile,
            ChargeType = input.ChargeType,
            OrderId = input.OrderId,
            Simcard = "سهیم"
        };

        var response = await SendRequestAsync(body);
        var jsonResult = await response.Content.ReadAsStringAsync();
        // Newtonsoft is used here, so the JsonProperty names on the response types apply. An empty
        // body deserializes to null rather than throwing.
        return JsonConvert.DeserializeObject<BuyDirectChargeResponse>(jsonResult);
    }

    public async Task<BuyInternetResponse> BuyInternet(BuyInternetInput input)
    {
        var body = new
        {
            method = "buy_internet",
            username = _username,
            password = _password,
            Id = input.Id,
            OperatorName = input.OperatorName,
            Mobile = input.Mobile,
            InternetType = input.InternetType,
            SimType = input.SimType,
            OrderId = input.OrderId
        };

        var response = await SendRequestAsync(body);
        var jsonResult = await response.Content.ReadAsStringAsync();
        return JsonConvert.DeserializeObject<BuyInternetResponse>(jsonResult);
    }

    /// <summary>
    /// This method queries the bill ID, the bill type and its amount
    /// </summary>
    public async Task<CheckBillResponse> CheckBill(CheckInaxBillInput input)
    {
        var body = new
        {
            method = "check_bill",
            username = _username,
            password = _password,
            BillId = input.BillId,
            PayId = input.PayId
        };

        var response = await SendRequestAsync(body);
        var jsonResult = await response.Content.ReadAsStringAsync();
        return JsonConvert.DeserializeObject<CheckBillResponse>(jsonResult);
    }

    /// <summary>
    /// This method pays the bill of type code and bill ID
    /// </summary>
    public async Task<PayBillResponse> PayBill(PayInaxBillInput input)
    {
        // Source is fixed and Callback comes from configuration, so every bill payment names the
        // same callback address.
        var body = new
        {
            method = "bill",
            username = _username,
            password = _password,
            BillId = input.BillId,
            PayId = input.PayId,
            Mobile = input.Mobile,
            OrderId = input.OrderId,
            Source = "credit",
            Callback = _callback
        };

        var response = await SendRequestAsync(body);
        var jsonResult = await response.Content.ReadAsStringAsync();
        return JsonConvert.DeserializeObject<PayBillResponse>(jsonResult);
    }

    public async Task InaxCommunication(InaxCommunicationInput input)
    {
        string method;
        // Maps the caller's type to an operation name. For example, "direct" gives topup and "pin"
        // gives pin. Any other value, including null, falls to buy_internet.
        switch (input.Type)
        {
            case "direct":
                method = "topup";
                break;
            case "pin":
                method = "pin";
                break;
            case "bill":
                method = "bill";
                break;
            default:
                method = "buy_internet";
                break;
        }
        // All fields are sent whatever the operation, so fields that do not apply still go out
        // with their defaults or nulls.
        var body = new
        {
            method = method,
            username = _username,
            password = _password,
            Mobile = input.Mobile,
            PayType = input.PayType,
            BillId = input.BillId,
            PayId = input.PayId,
            OrderId = input.OrderId,
            Id =  input.Id,
            Amount = input.Amount,
            SimType = input.SimType,
            Count = method == "pin" ? 1 : (int?)null,
            OperatorName = input.Operator,
            ChargeType = input.ChargeType,
            Simcard = method == "topup" ? "آینکس" : null,
            InternetType = input.InternetType
        };

        await SendRequestAsync(body);
    }
    
    /// <summary>
    /// Takes no input: only the credentials and the operation name are sent.
    /// </summary>
    public async Task<GetInaxCreditResponse> GetInaxCredit()
    {
        var body = new
        {
            method = "credit",
            username = _username,
            password = _password
        };

        var response = await SendRequestAsync(body);
        var jsonResult = await response.Content.ReadAsStringAsync();
        return JsonConvert.DeserializeObject<GetInaxCreditResponse>(jsonResult);
    }

    /// <summary>
    /// Like GetInaxCredit, the body holds only the credentials and the operation name.
    /// </summary>
    public async Task<GetProductsResponse> GetProducts()
    {
        var body = new
        {
            method = "get_products",
            username = _username,
            password = _password
        };

        var response = await SendRequestAsync(body);
        var jsonResult = await response.Content.ReadAsStringAsync();
        return JsonConvert.DeserializeObject<GetProductsResponse>(jsonResult);
    }
    
}
