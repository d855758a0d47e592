/*
 * Reply models that InaxService fills with Newtonsoft. Each derives from BaseResponse, which
 * supplies the numeric code and the message. Most also expose IsSuccess, which treats a code of 1
 * as success.
 */
using Newtonsoft.Json;

namespace Symero.Apart.Services.Inax;

public class BaseResponse
{
    /// <summary>
    /// No JsonProperty is set here, so Newtonsoft's case-insensitive name matching fills this from
    /// a field named code.
    /// </summary>
    public int Code { get; set; }

    [JsonProperty("msg")]
    public string Message { get; set; }
}

public class GetInaxCreditResponse : BaseResponse
{
    /// <summary>
    /// Kept as a string, so callers must parse it before doing any arithmetic.
    /// </summary>
    public string Credit { get; set; }
}

public class GetProductsResponse : BaseResponse
{
    /// <summary>
    /// Typed as object, so Newtonsoft fills it with a JToken (object or array) that callers must
    /// inspect dynamically.
    /// </summary>
    [JsonProperty("products")]
    public object Products { get; set; }
}

public class PayBillResponse : BaseResponse
{
    [JsonProperty("pay_type")]
    public PayType PayType { get; set; }

    [JsonProperty("url")]
    public string Url { get; set; }

    [JsonProperty("ref_code")]
    public string RefCode { get; set; }

    /// <summary>
    /// ShouldSerialize methods are a Newtonsoft convention: when the object is serialized again,
    /// the named property is written only when Code is 1.
    /// </summary>
    public bool ShouldSerializeTransactionId() => Code == 1;
    public bool IsSuccess() => Code == 1;
    public bool ShouldSerializeUrl() => Code == 1;
}

public class BuyDirectChargeResponse : BaseResponse
{
    [JsonProperty("msg")]
    public string Message { get; set; }

    [JsonProperty("ref_code")]
    public string RefCode { get; set; }

    [JsonProperty("trans_id")]
    public string TransactionId { get; set; }

    [JsonProperty("url")]
    public string Url { get; set; }

    public bool IsSuccess() => Code == 1;
}

public class BuyInternetResponse : BaseResponse
{
    [JsonProperty("msg")]
    public string Message { get; set; }

    [JsonProperty("ref_code")]
    public string RefCode { get; set; }

    [JsonProperty("trans_id")]
    public string TransactionId { get; set; }

    [JsonProperty("url")]
    public string Url { get; set; }

    public bool ShouldSerializeTransactionId() => Code == 1;
    public bool IsSuccess() => Code == 1;
    public bool ShouldSerializeUrl() => Code == 1;
}

public class CheckBillResponse : BaseResponse
{
    [JsonProperty("msg")]
    public string Message { get; set; }

    [JsonProperty("type_en")]
    public BillTypeEn TypeEn { get; set; }

    [JsonProperty("type_fa")]
    public string TypeFa { get; set; }

    /// <summary>
    /// Decimal keeps the bill amount exact instead of rounding through a binary float.
    /// </summary>
    [JsonProperty("amount")]
    public decimal Amount { get; set; }

    [JsonProperty("pay_type")]
    public PayType PayType { get; set; }

    public bool IsSuccess() => Code == 1;
}
