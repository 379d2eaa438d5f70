<%@ WebService Language="C#" Class="AcceleratorAWSAdapter.AcceleratorAWSAdapterELB" %>
