/*
 * Renders an admin detail page for one invoice read from ViewBag.detailFactor, as a right-to-left
 * card of labelled rows, and registers a Scripts section that deletes it. ExecuteAsync writes the
 * fixed markup with WriteLiteral and sends each field, and each converted date, through WriteRow,
 * which HTML-encodes the value. A status badge and a deleted flag are chosen by matching the
 * record's values. The footer's delete button calls deleteFactor from the section, and that script
 * reads the antiforgery token written inside the form, so the two parts depend on each other.
 */
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Razor.Internal;
using Microsoft.AspNetCore.Mvc.Rendering;

using Symero.Apart.Domain.Base;

[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(Symero.Apart.Presentation.Areas.Admin.Controllers.Show.Factor.Show), "mvc.1.0.view", "/Views/Home/Factor/Show.cshtml")]

namespace Symero.Apart.Presentation.Areas.Admin.Controllers.Show.Factor;

/// <summary>
/// The RazorCompiledItem attribute above maps this type to the view path
/// /Views/Home/Factor/Show.cshtml, so the view engine finds it by that path and not by its
/// namespace.
/// </summary>
internal sealed class Show : RazorPage<dynamic>
{
    /// <summary>
    /// This is the one format string passed to PersianDateConvert for all four date rows.
    /// </summary>
    private const string DateFormat = "hh:mm - yyyy/MM/dd";

    /// <summary>
    /// The Razor page activator sets this property after it creates the page and before
    /// ExecuteAsync runs, which is why it can start as null! here.
    /// </summary>
    [RazorInject]
    public IHtmlHelper<dynamic> Html { get; private set; } = null!;

    public override Task ExecuteAsync()
    {
        // The record is dynamic, so each member read below is bound at run time; if the ViewBag
        // entry was never set, the first member access throws instead of rendering a blank page.
        var factor = ViewBag.detailFactor;

        WriteLiteral("""

            <div class="content d-flex flex-column flex-column-fluid" id="kt_content" style="direction:rtl">
                <!--begin::Post-->
                <div class="post d-flex flex-column-fluid" id="kt_post">
                    <!--begin::Container-->
                    <div id="kt_content_container" class="container-xxl">
                        <!--begin::Basic info-->
                        <div class="card mb-5 mb-xl-10">
                            <!--begin::Card header-->
                            <div class="card-header">
                                <div class="card-title">
                                    <h3>جزئیات فاکتور</h3>
                                </div>
                            </div>

                            <!--begin::Card body-->
                            <div id="kt_account_profile_details" class="collapse show">
                                <!--begin::Form-->
                                <form id="kt_account_profile_details_form" class="form fv-plugins-bootstrap5 fv-plugins-framework" novalidate>

            """);
        // An IHtmlContent passed to Write is emitted without encoding; this hidden input is what
        // deleteFactor later finds with querySelector, and without it that lookup returns null and
        // the delete request is never sent.
        Write(Html.AntiForgeryToken());
        WriteLiteral("""

                                    <!--begin::Body-->
                                    <div class="card-body border-top p-9">


            """);

        (string Label, object Value)[] fields =
        {
            ("نام کاربری", factor.UserName),
            ("شماره فاکتور", factor.TrackingId),
            ("دسته بندی فاکتور", factor.CategoryName),
            ("آدرس", factor.Address),
            ("کد تخفیف", factor.Coupon),
            ("توضیحات", factor.Description),
            ("قیمت کل", factor.TotalOriginal),
            ("قیمت بعد از اعمال تخفیف", factor.TotalFinal),
            ("جزئیات", factor.Details)
        };

        // Each value is boxed into object so that one WriteRow overload serves strings, numbers
        // and nulls alike; rows appear in array order.
        foreach (var field in fields)
        {
            WriteRow(field.Label, field.Value);
        }

        WriteLiteral("""

                                        <div class="row mb-6">
                                            <label class="col-lg-4 col-form-label fw-bold fs-6">وضعیت</label>
                                            <div class="col-lg-8 fv-row fv-plugins-icon-container">

            """);

        // Assigning the dynamic value to object makes the switch bind statically, so a constant
        // such as "0" matches only when the runtime value is the string "0"; an int 0 or a null
        // falls through to the grey default badge.
        object status = factor.Status;
        var badge = status switch
        {
            "0" => "<span class=\"badge badge-light-warning\">در انتظار تایید</span>",
            "1" => "<span class=\"badge badge-light-info\">تایید شده</span>",
            "2" => "<span class=\"badge badge-light-primary\">در حال انجام</span>",
            "3" => "<span class=\"badge badge-light-success\">تکمیل شده</span>",
            "4" => "<span class=\"badge badge-light-danger\">پرداخت شده</span>",
            "5" => "<span class=\"badge badge-light-light\">لغو شده</span>",
            _ => "<span class=\"badge badge-light-secondary\">نامشخص</span>"
        };
        // The badge is trusted markup, so it goes out through WriteLiteral unencoded, unlike the
        // values in WriteRow.
        WriteLiteral("                                            " + badge + "\r\n");

        WriteLiteral("""
                                            </div>
                                        </div>


            """);

        (string Label, object Value)[] dates =
        {
            ("زمان رسیدگی", PersianDateConvert.ToPersianDateString(factor.GetServiceTime ?? new DateTime(622, 3, 22), DateFormat)),
            ("تاریخ ایجاد", PersianDateConvert.ToPersianDateString(factor.CreatedAtUtc, DateFormat)),
            ("تاریخ تغییر", PersianDateConvert.ToPersianDateString(factor.UpdatedAtUtc ?? new DateTime(622, 3, 22), DateFormat)),
            ("تاریخ حذف", PersianDateConvert.ToPersianDateString(factor.DeletedAtUtc ?? new DateTime(622, 3, 22), DateFormat))
        };

        // A null service, change or deletion date is replaced by a fixed DateTime before conversion,
        // so the converter is always given a value and never null.
        foreach (var date in dates)
        {
            // Each date value is already a string by this point, so WriteRow only encodes and
            // places it.
            WriteRow(date.Label, date.Value);
        }

        WriteLiteral("""

                                        <div class="row mb-6">
                                            <label class="col-lg-4 col-form-label fw-bold fs-6">حذف شده</label>
                                            <div class="col-lg-8 fv-row fv-plugins-icon-container">

            """);

        // Because IsDeleted is compared dynamically, the third branch covers any value equal to
        // neither true nor false, such as null from a nullable flag.
        if (factor.IsDeleted == false)
        {
            WriteLiteral("                                        <span>خیر</span>\r\n");
        }
        else if (factor.IsDeleted == true)
        {
            WriteLiteral("                                        <span>بله</span>\r\n");
        }
        else
        {
            WriteLiteral("                                        <span>نامشخص</span>\r\n");
        }

        // The footer closes the card; its delete button calls deleteFactor, which exists only if
        // the layout renders the Scripts section defined below.
        WriteLiteral("""
                                            </div>
                                        </div>

                                    </div>

                                </form>
                                <!--end::Form-->
                            </div>
                            <!--end::Card body-->
                            <!-- Add this just after the closing of the form’s .card-body -->
                            <div class="card-footer d-flex justify-content-end gap-2">
                                <a href="#"
                                   class="btn btn-primary">
                                    <i class="bi bi-pencil-square"></i> ویرایش
                                </a> 

                                <a type="button" class="btn btn-danger" onclick="deleteFactor()">
                                    <i class="bi bi-trash"></i> حذف
                                </a>

                                <a href="/home/factors" type="button" class="btn btn-success">
                                    <i class="bi bi-arrow-left"></i> بازگشت
                                </a>

                            </div>
                        </div>
                        <!--end::Basic info-->
                    </div>
                    <!--end::Container-->
                </div>
                <!--end::Post-->
            </div>

            """);

        // The layout renders this section wherever it places "Scripts". deleteFactor sends the
        // antiforgery token as a header. After the user confirms success, it goes back to the
        // invoice list. An error reply or a failed request shows an error dialog instead.
        // deleteFactor reads the invoice's delete address from url; where SweetAlert2 is not
        // loaded, Swal.fire asks and tells through the browser's confirm and alert.
        Guid factorId = factor.FactorId;
        // The delegate is stored now and runs only when the layout renders the section. factorId
        // is read into a typed Guid first, so a FactorId that cannot convert to Guid throws here,
        // during page execution, and not later inside the callback.
        DefineSection("Scripts", () =>
        {
            // A Guid prints as hex digits and hyphens, so it can be placed directly inside the
            // JavaScript string literal; the delete address is the fixed prefix followed by that
            // id.
            WriteLiteral($"\r\n<script>var factorId = \"{factorId}\", url = \"/Factor/DeleteFactor/\" + factorId;\r\n");
            // Without SweetAlert2, a dialog with showCancelButton resolves to the result of
            // confirm(text); the confirmation prompt takes this path. Dialogs without it call
            // alert and resolve as confirmed. The success message therefore still redirects after
            // the user dismisses the alert.
            WriteLiteral("var Swal = window.Swal || { fire: o => Promise.resolve({ isConfirmed: o.showCancelButton ? confirm(o.text) : (alert(o.text), true) }) };</script>\r\n");
            // The script assumes every reply is JSON with a success flag; a reply that is not JSON
            // rejects response.json() and lands in the catch branch with the connection-error
            // dialog.
            WriteLiteral("""

                    <script>
                            function deleteFactor() {
                            Swal.fire({
                                text: "آیا از حذف این فاکتور اطمینان دارید؟",
                                icon: "warning",
                                showCancelButton: true,
                                confirmButtonText: "بله، حذف شود",
                                cancelButtonText: "خیر",
                                customClass: {
                                    confirmButton: "btn btn-danger",
                                    cancelButton: "btn btn-light"
                                }
                            }).then((result) => {
                                if (result.isConfirmed) {
                                        console.log('FactorId:', factorId);
                                        console.log('FactorId:', url);

                                        fetch(url, {
                                        method: 'DELETE',
                                        headers: {
                                            'RequestVerificationToken': document.querySelector('input[name="__RequestVerificationToken"]').value
                                        }
                                    })
                                        .then(response => response.json())
                                        .then(result => {
                                            if (result.success) {
                                                Swal.fire({
                                                    text: result.successMessage || "عملیات با موفقیت انجام شد!",
                                                    icon: "success",
                                                    confirmButtonText: "باشه",
                                                    customClass: { confirmButton: "btn btn-primary" }
                                                }).then(() => {
                                                        window.location.href = "/home/factors";
                                                });
                                            } else {
                                                Swal.fire({
                                                    text: result.errorMessage || "خطایی رخ داده است",
                                                    icon: "error",
                                                    confirmButtonText: "باشه",
                                                    customClass: { confirmButton: "btn btn-danger" }
                                                });
                                            }
                                        })
                                        .catch(error => {
                                            Swal.fire({
                                                text: "مشکل در ارتباط با سرور: " + error.message,
                                                icon: "error",
                                                confirmButtonText: "باشه",
                                                customClass: { confirmButton: "btn btn-danger" }
                                            });
                                        });
                                }
                            });
                        }
                    </script>

                    <script src="/assets/js/custom/account/settings/profile-details.js"></script>
                    <script src="/assets/js/custom/account/settings/deactivate-account.js"></script>

                """);
            // Nothing in the section awaits I/O, because all writes go to the page's buffer, so a
            // completed task is returned directly.
            return Task.CompletedTask;
        });

        // ExecuteAsync finishes synchronously for the same reason; the section runs later, when
        // the layout calls for it.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes one label/value row in the same grid classes as the hand-written status and deleted
    /// rows. Both arguments pass through Write, so text is HTML-encoded, and a null value writes
    /// nothing, which leaves an empty cell.
    /// </summary>
    private void WriteRow(string label, object value)
    {
        WriteLiteral("                                <div class=\"row mb-6\">\r\n                                    <label class=\"col-lg-4 col-form-label fw-bold fs-6\">");
        Write(label);
        WriteLiteral("</label>\r\n                                    <div class=\"col-lg-8 fv-row fv-plugins-icon-container\">\r\n                                        ");
        // Non-string values such as the totals are written using their default string form, so any
        // number formatting must be done before the value reaches this method.
        Write(value);
        WriteLiteral("\r\n                                    </div>\r\n                                </div>\r\n");
    }
}
