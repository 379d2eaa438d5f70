<%@ WebService Language="C#" Class="AcceleratorAWSAdapter.AcceleratorAWSAdapterFulfilment" %>
