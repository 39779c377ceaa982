/*
 * Payment states numbered from Undefined at zero, each later member one higher.
 */
namespace VTCMobile_Core
{
	public enum PaymentStatusEnum {
		Undefined = 0,
		NotDone,
		Failed,
		Success,
		SecureModePending,
		AlternativePayment,
		NoPayment,
		InProgress,
		Pending
	};
}
