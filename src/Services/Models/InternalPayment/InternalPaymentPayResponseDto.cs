/*
 * Carries the identifier of the internal payment record that the payment service created.
 */
using System;

namespace Symero.Apart.Services.Models.InternalPayment;


public class InternalPaymentPayResponseDto
{
    public Guid InternalPaymentId { get; set; }
}
