/*
 * Persian user-facing texts exposed as static properties with expression bodies, so each read
 * returns the same constant string and nothing can reassign them. Braces matter because
 * string.Format treats them as placeholders and throws a FormatException on a stray one. For
 * example, formatting extracost_send_message with 1500000, a cost title, a building name and a
 * link shows the amount as 1,500,000 under the N0 format, using the grouping separator of the
 * current culture.
 */
namespace Symero.Apart.Domain.Translation;

// User-facing messages. The ones read through string.Format carry numbered placeholders; every
// other message must stay free of braces.
public static class Translate
{
    public static string alert_no_plans => "در حال حاضر هیچ بسته پیامکی در دسترس نیست";
    public static string alert_no_valid_package_manager => "بسته فعالی برای افزودن واحد جدید ندارید";
    /// <summary>
    /// Two separate refusals to delete a building: this one while units remain, the next while
    /// unsettled payments remain.
    /// </summary>
    public static string alert_remove_building_unit_user_payment => "ساختمان دارای واحد است و امکان حذف آن وجود ندارد؛ ابتدا واحدها را حذف کنید";
    public static string alert_remove_building_user_payment => "به دلیل وجود پرداخت های تسویه نشده، امکان حذف وجود ندارد";
    public static string alert_send_sms_is_exist => "مجوز ارسال پیامک برای این ساختمان قبلا ثبت شده است";
    public static string alert_user_name_exist => "این نام کاربری قبلا ثبت شده است";
    public static string create_transfer_code_building => "برای این ساختمان یک کد انتقال مدیریت فعال وجود دارد";
    /// <summary>
    /// Refusal to delete a charge once a payment exists against it.
    /// </summary>
    public static string exist_payment => "برای این شارژ پرداخت انجام شده است و امکان حذف آن وجود ندارد";

    // {0} amount in toman, {1} cost title, {2} building name, {3} payment link
    public static string extracost_send_message => "هزینه «{1}» به مبلغ {0:N0} تومان برای شما در ساختمان «{2}» ثبت شد.\nپرداخت: {3}";
    /// <summary>
    /// The title paired with extracost_send_message; it has no placeholders.
    /// </summary>
    public static string extracost_send_message_title => "ثبت هزینه جدید";

    public static string file_not_found => "فایلی ارسال نشده است";
    public static string invalid_address_id => "آدرس انتخاب شده معتبر نیست";
    public static string invalid_admin_id => "شناسه ادمین معتبر نیست";
    public static string invalid_announcement => "اطلاعیه مورد نظر یافت نشد";
    public static string invalid_building => "ساختمان مورد نظر معتبر نیست";
    public static string invalid_building_id => "شناسه ساختمان معتبر نیست";
    public static string invalid_charge_data => "اطلاعات شارژ مورد نظر یافت نشد";
    public static string invalid_city => "شهر انتخاب شده معتبر نیست";
    public static string invalid_city_id => "شناسه شهر معتبر نیست";
    public static string invalid_codemeli => "کد ملی معتبر نیست";
    public static string invalid_comment_id => "نظر مورد نظر یافت نشد";
    public static string invalid_expert_id => "متخصص مورد نظر یافت نشد";
    public static string invalid_expert_skill_id => "تخصص انتخاب شده معتبر نیست";
    public static string invalid_extracost => "هزینه مورد نظر یافت نشد";
    public static string invalid_factor_id => "فاکتور مورد نظر یافت نشد";
    public static string invalid_factor_status => "وضعیت فاکتور اجازه انجام این عملیات را نمی دهد";
    public static string invalid_file => "فایل ارسال شده معتبر نیست";
    /// <summary>
    /// Names jpg, png and mp4 as the allowed formats; the text itself enforces nothing.
    /// </summary>
    public static string invalid_file_format => "قالب فایل پشتیبانی نمی شود؛ فقط تصویر (jpg، png) یا ویدیو (mp4) مجاز است";
    public static string invalid_file_type => "نوع فایل مجاز نیست";
    public static string invalid_id => "شناسه وارد شده معتبر نیست";
    public static string invalid_manager => "مدیر ساختمان معتبر نیست";
    public static string invalid_meterage => "متراژ وارد شده معتبر نیست";
    public static string invalid_new_owner => "شماره موبایل مدیر جدید معتبر نیست";
    public static string invalid_package_id => "بسته انتخاب شده معتبر نیست";
    /// <summary>
    /// The limit of ten matches the picture1 to picture10 columns of Headers.
    /// </summary>
    public static string invalid_picture_numbers => "حداکثر 10 تصویر مجاز است";
    public static string invalid_plan_id => "بسته پیامکی مورد نظر یافت نشد";
    public static string invalid_product_id => "محصول انتخاب شده معتبر نیست";
    public static string invalid_province => "استان انتخاب شده معتبر نیست";
    public static string invalid_province_id => "شناسه استان معتبر نیست";
    public static string invalid_unit => "واحد مورد نظر معتبر نیست";
    public static string invalid_unit_id => "شناسه واحد معتبر نیست";
    public static string invalid_user_name => "نام کاربری معتبر نیست";
    /// <summary>
    /// States a limit of five videos; as with the picture limit, the text only reports the rule.
    /// </summary>
    public static string invalid_video_numbers => "حداکثر 5 ویدیو مجاز است";
    public static string invalid_work_sample => "نمونه کار مورد نظر یافت نشد";
    public static string kyc_register_user => "اطلاعات احراز هویت شما قبلا ثبت شده است";

    // {0} building name, {1} transfer code
    public static string login_manager_new_code => "شما به عنوان مدیر جدید ساختمان «{0}» معرفی شده اید.\nکد انتقال مدیریت: {1}";

    // {0} code with its prefix, {1} host for WebOTP, {2} raw digits; the last line is the WebOTP form
    public static string login_otp_template => "کد ورود شما: {0}\nاین کد تا 5 دقیقه معتبر است.\n\n@{1} #{2}";

    /// <summary>
    /// Plain text with no placeholders, so it can be shown without string.Format.
    /// </summary>
    public static string not_selected_unit => "هیچ واحدی انتخاب نشده است";

    // {0} building name
    public static string notificationBodyBuilding => "ساختمان «{0}» با موفقیت ثبت شد";
    /// <summary>
    /// The title paired with notificationBodyBuilding, which carries the building name in its {0}
    /// placeholder.
    /// </summary>
    public static string notificationTitleBuilding => "ثبت ساختمان";

    public static string reason_for_register_sharje => "لطفا حداقل یک نوع هزینه برای ثبت شارژ انتخاب کنید";
    public static string resident_out_of_range => "تعداد ساکنین واحد باید حداقل یک نفر باشد";
    /// <summary>
    /// The body of the payment-success pair; success_payment_title below is its heading.
    /// </summary>
    public static string success_payment_body => "پرداخت شما با موفقیت انجام شد";
    public static string success_payment_title => "پرداخت موفق";
    public static string user_not_found => "کاربر یافت نشد";
    public static string user_restrictions => "در حال حاضر امکان انجام این درخواست برای شما وجود ندارد";
}
