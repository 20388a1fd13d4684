/*
 * Reports whether a net member is talking, for a multi-binding. It returns false when fewer than
 * two values arrive or either value has the wrong type.
 */
using System.Globalization;
using System.Windows.Data;

namespace dorvonix;

/// <summary>Multi-binding: [0]=VoipPlayerVm (member), [1]=VoipNetVm. True = the member is currently talking on the net.</summary>
public sealed class NetMemberTalkingConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 2 || values[0] is not VoipPlayerVm member || values[1] is not VoipNetVm net)
            return false;

        // The local user is checked through the net's own transmit flag rather than by id.
        return member.IsSelf ? net.IsSelfTransmitting : net.IsMemberTalking(member.Id);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
